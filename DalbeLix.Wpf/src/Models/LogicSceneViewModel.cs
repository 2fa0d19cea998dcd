/*
 * Two view models edit a bank of logic scenes. LogicSceneViewModel wraps one scene with three
 * condition slots and six step slots that always exist; ConditionCount and ActionCount decide how
 * many are shown. ToSaved builds a LogicScene, checks it with LogicSceneCodec and packs it with
 * its scales and action count, while Apply loads such a rule back into the slots. Removing a
 * condition or action shifts later slots up one and clears the last one. LogicSceneBankViewModel
 * keeps forty scenes behind a filtered collection view and offers commands to copy a scene into
 * the next slot, clear it, or fill the first empty one, reporting failures through an error
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;
using DalbeLix.Core.Models;
using DalbeLix.Wpf.Infrastructure;

namespace DalbeLix.Wpf.Models
{
    /// <summary>
    /// One editable scene; its slot collections are fixed in size, so code indexes Conditions[0..2]
    /// and Steps[0..5] without bounds checks.
    /// </summary>
    public sealed class LogicSceneViewModel : ObservableObject
    {
        private string _name;
        private bool _enabled;
        /// <summary>
        /// Both counts start at 1 because a scene always shows at least one condition and one
        /// action.
        /// </summary>
        private int _conditionCount = 1, _logic, _execution, _actionCount = 1;
        /// <summary>
        /// Carried unchanged from the loaded model into the saved one.
        /// </summary>
        private ushort _reserved;
        private SceneConditionViewModel _selectedCondition;
        private SceneStepViewModel _selectedStep;
        /// <summary>
        /// Larger of the stored count and the 1-based position of the last enabled step; disabled
        /// steps count as 1. Example: _actionCount 2 with Steps[3] enabled gives 4.
        /// </summary>
        public int ActionCount { get { return Math.Max(_actionCount, Math.Max(1, Steps.Select((s, i) => s.Enabled ? (i + 1) : 1).Max())); } }
        public IEnumerable<SceneStepViewModel> ActiveSteps { get { return Steps.Take(ActionCount); } }
        public ICommand AddActionCommand { get; private set; }
        public ICommand AddConditionCommand { get; private set; }
        /// <summary>
        /// Step numbers are shown only when there is more than one action; refreshing commands lets
        /// Add and Remove re-evaluate their limits.
        /// </summary>
        private void RefreshActions()
        {
            foreach (var step in Steps) { step.ShowNumber = ActionCount > 1; step.Refresh(); }
            OnPropertyChanged("ActiveSteps"); RelayCommand.Refresh();
        }
        /// <summary>
        /// Shifts the steps after index up by one and clears the freed last slot.
        /// </summary>
        private void RemoveAction(int index)
        {
            if (ActionCount <= 1) return;
            int count = ActionCount;
            // Models and scales are snapshotted first because Apply overwrites slots in place
            // while the loop still reads later ones.
            var models = Steps.Take(count).Select(s => s.ToModel()).ToArray();
            var scales = Steps.Take(count).Select(s => s.Scale.ToModel()).ToArray();
            // Example: count 3, index 0: slot 0 takes old slot 1, slot 1 takes old slot 2, and
            // slot 2 is then reset.
            for (int i = index; i < count - 1; i++) Steps[i].Apply(models[i + 1], scales[i + 1]);
            Steps[count - 1].Apply(new SceneStep(), null);
            _actionCount = count - 1; RefreshActions();
        }
        public int Index { get; private set; }
        public ObservableCollection<SceneConditionViewModel> Conditions { get; private set; }
        public IEnumerable<SceneConditionViewModel> ActiveConditions { get { return Conditions.Take(ConditionCount); } }
        public ObservableCollection<SceneStepViewModel> Steps { get; private set; }
        /// <summary>
        /// Two-digit, 1-based: Index 4 shows "05".
        /// </summary>
        public string IndexText { get { return (Index + 1).ToString("00"); } }
        /// <summary>
        /// Unnamed scenes display a localized default built from the 1-based index; PersistedName
        /// returns only the stored value.
        /// </summary>
        public string Name { get { return string.IsNullOrWhiteSpace(_name) ? string.Format(LocalizationService.Text("SceneDefaultName"), Index + 1) : _name; } set { SetProperty(ref _name, value); } }
        public string PersistedName { get { return _name; } }
        public bool Enabled { get { return _enabled; } set { SetProperty(ref _enabled, value); } }
        public bool ReservedSlot { get; set; }
        public int ConditionCount
        {
            get { return _conditionCount; }
            // If the count shrinks past the selected condition, selection falls back to the first
            // condition.
            set { if (SetProperty(ref _conditionCount, value)) { OnPropertyChanged("ActiveConditions"); if (SelectedCondition == null || SelectedCondition.Index >= value) SelectedCondition = Conditions[0]; } }
        }
        public int[] ConditionCounts { get { return new[] { 1, 2, 3 }; } }
        public int Logic
        {
            get { return _logic; }
            set { if (SetProperty(ref _logic, value)) { OnPropertyChanged("LogicConnectorText"); OnPropertyChanged("IsNegated"); } }
        }
        /// <summary>
        /// Logic is clamped to 0..3 before indexing, so out-of-range values show the And or Xor
        /// text.
        /// </summary>
        public string LogicConnectorText { get { return LocalizationService.Text((new[] { "SceneConnectorAnd", "SceneConnectorOr", "SceneConnectorNot", "SceneConnectorXor" })[Math.Max(0, Math.Min(3, Logic))]); } }
        public bool IsNegated { get { return Logic == 2; } }
        public int Execution
        {
            get { return _execution; }
            set { if (SetProperty(ref _execution, value)) OnPropertyChanged("HasRepeatCount"); }
        }
        /// <summary>
        /// A repeat count is asked for only in counted-repeat mode (2) and only when steps run as a
        /// sequence.
        /// </summary>
        public bool HasRepeatCount { get { return Execution == 2 && UsesStepSequence; } }
        /// <summary>
        /// Steps run as a sequence unless the first step is enabled and is a pattern.
        /// </summary>
        public bool UsesStepSequence { get { return !Steps[0].Enabled || !Steps[0].IsPattern; } }
        public string RepeatCount { get; set; }
        public string HoldSeconds { get; set; }
        public SceneConditionViewModel SelectedCondition
        {
            get { return _selectedCondition; }
            set { SetProperty(ref _selectedCondition, value); }
        }
        public SceneStepViewModel SelectedStep
        {
            get { return _selectedStep; }
            set { SetProperty(ref _selectedStep, value); }
        }
        public OptionItem<int>[] Logics { get; private set; }
        public OptionItem<int>[] Executions { get; private set; }
        /// <summary>
        /// Remove commands run through edit, which hands exceptions to the error callback or
        /// rethrows when none is given.
        /// </summary>
        public LogicSceneViewModel(int index, Action<Exception> error = null)
        {
            Action<Action> edit = action =>
            {
                try { action(); }
                catch (Exception ex) { if (error != null) error(ex); else throw; }
            };
            Index = index;
            Conditions = new ObservableCollection<SceneConditionViewModel>(Enumerable.Range(0, 3).Select(i => new SceneConditionViewModel(i)));
            foreach (var condition in Conditions)
            {
                // Each command keeps a reference to its own condition so it removes at the right
                // index.
                var current = condition;
                condition.RemoveCommand = new RelayCommand(() => edit(() =>
                {
                    if (ConditionCount <= 1) return;
                    var models = Conditions.Take(ConditionCount).Select(v => v.ToModel()).ToArray();
                    var scales = Conditions.Take(ConditionCount).Select(v => v.Scale.ToModel()).ToArray();
                    for (int i = current.Index; i < ConditionCount - 1; i++) Conditions[i].Apply(models[i + 1], scales[i + 1]);
                    // The cleared last slot gets Type 1 and Channel 1 instead of a default
                    // condition.
                    Conditions[ConditionCount - 1].Apply(new SceneCondition { Type = 1, Channel = 1 }, null);
                    ConditionCount--; RelayCommand.Refresh();
                }), () => ConditionCount > 1);
            }
            AddConditionCommand = new RelayCommand(() => { ConditionCount++; RelayCommand.Refresh(); }, () => ConditionCount < 3);
            // The second argument is true only for the first ten scenes of the bank.
            Steps = new ObservableCollection<SceneStepViewModel>(Enumerable.Range(0, 6).Select(i => new SceneStepViewModel(i, index < 10)));
            foreach (var step in Steps)
            {
                var current = step;
                step.RemoveCommand = new RelayCommand(() => edit(() => RemoveAction(current.Index)), () => ActionCount > 1);
                // Any step edit recomputes whether the first condition needs a range (any enabled
                // proportional step) and re-raises the properties derived from steps.
                step.PropertyChanged += (sender, args) =>
                {
                    Conditions[0].RequiresRange = Steps.Any(v => v.Enabled && v.IsProportional);
                    OnPropertyChanged("ActiveSteps"); OnPropertyChanged("UsesStepSequence"); OnPropertyChanged("HasRepeatCount"); RelayCommand.Refresh();
                };
            }
            AddActionCommand = new RelayCommand(() =>
            {
                int next = ActionCount;
                // The new action fills the slot at the current count; the CanExecute check keeps
                // that below 6.
                Steps[next].Apply(new SceneStep { Enabled = true, Type = 1, Mask = 1u, Value = 0 }, null);
                _actionCount = next + 1; RefreshActions();
            }, () => ActionCount < 6 && UsesStepSequence);
            // Starts from an empty rule, not reserved.
            Apply(new SceneSavedRule(), false); SelectedCondition = Conditions[0]; SelectedStep = Steps[0]; RefreshOptions();
        }
        public void RefreshOptions()
        {
            Logics = SceneInput.Options("SceneAnd", "SceneOr", "SceneNot", "SceneXor");
            Executions = SceneInput.Options("SceneOnce", "SceneRepeat", "SceneRepeatCount");
            foreach (var condition in Conditions) condition.RefreshOptions();
            foreach (var step in Steps) step.RefreshOptions();
            // An empty property name tells bindings that every property changed, so they re-read
            // the rebuilt option arrays.
            OnPropertyChanged(string.Empty);
        }
        public SceneSavedRule ToSaved()
        {
            // Pattern mode stores 0; counted repeat parses RepeatCount; otherwise Execution (0 or
            // 1) is stored as is. Example: Execution 2 with RepeatCount "5" stores 5.
            int repeat = !UsesStepSequence ? 0 : (Execution == 2 ? SceneInput.Word(RepeatCount) : Execution);
            // Accepts 0..200, and counted repeat needs at least 2 so it cannot be confused with
            // modes 0 and 1.
            if (repeat < 0 || repeat > 200 || (UsesStepSequence && Execution == 2 && repeat < 2)) throw new ArgumentException("SceneInvalidExecution");
            // Checked casts throw instead of wrapping if a count or logic value exceeds a byte.
            var model = new LogicScene { Enabled = Enabled, ConditionCount = checked((byte)ConditionCount), Logic = checked((byte)Logic), Execution = checked((byte)repeat), HoldTenths = SceneInput.Tenths(HoldSeconds), Reserved = _reserved };
            // Hidden slots beyond the active counts are saved too.
            for (int i = 0; i < 3; i++) model.Conditions[i] = Conditions[i].ToModel();
            for (int i = 0; i < 6; i++) model.Steps[i] = Steps[i].ToModel();
            LogicSceneCodec.Validate(model);
            return new SceneSavedRule
            {
                Name = _name, Rule = model, ActionCount = ActionCount,
                ConditionScales = Conditions.Select(c => c.Scale.ToModel()).ToArray(),
                StepScales = Steps.Select(s => s.Scale.ToModel()).ToArray(),
            };
        }
        public void Apply(SceneSavedRule saved, bool reserved)
        {
            var model = saved.Rule;
            // Fields are set directly so no notifications fire until the single refresh at the
            // end; a stored ConditionCount of 0 loads as 1.
            _name = saved.Name; _enabled = model.Enabled; _conditionCount = Math.Max(1, (int)model.ConditionCount); _logic = model.Logic;
            // Stored values of 2 or more mean counted repeat and carry the count itself; when
            // there is none, RepeatCount defaults to "2", the smallest value ToSaved accepts.
            _execution = model.Execution > 1 ? 2 : model.Execution;
            RepeatCount = model.Execution >= 2 ? model.Execution.ToString() : "2";
            // HoldTenths is in tenths of a second: 25 becomes 2.5 seconds.
            HoldSeconds = SceneInput.Text(model.HoldTenths / 10.0);
            _reserved = model.Reserved; ReservedSlot = reserved;
            // The scale arrays must have at least three condition entries and six step entries.
            for (int i = 0; i < 3; i++) Conditions[i].Apply(model.Conditions[i], saved.ConditionScales[i]);
            for (int i = 0; i < 6; i++) Steps[i].Apply(model.Steps[i], saved.StepScales[i]);
            // Example: saved ActionCount 1 with Steps[3] of Type 2 gives 4, so configured steps
            // stay visible.
            _actionCount = Math.Max(1, Math.Max(saved.ActionCount, Array.FindLastIndex(model.Steps, s => s.Enabled || s.Type != 0) + 1));
            SelectedCondition = Conditions[0]; SelectedStep = Steps[0]; RefreshActions(); OnPropertyChanged(string.Empty);
        }
        public bool IsAvailable
        {
            get
            {
                // Only an unreserved, disabled and unnamed scene can be free; it must also encode
                // to the same bytes as a default rule and have no enabled scales.
                if (ReservedSlot || Enabled || !string.IsNullOrWhiteSpace(_name)) return false;
                try
                {
                    var saved = ToSaved();
                    return LogicSceneCodec.Encode(saved.Rule).SequenceEqual(LogicSceneCodec.Encode(new SceneSavedRule().Rule)) && saved.ConditionScales.All(c => !c.Enabled) && saved.StepScales.All(c => !c.Enabled);
                }
                catch (ArgumentException) { return false; }
            }
        }
    }
    /// <summary>
    /// Bank of forty scenes with search, selection and the commands that fill or clear slots.
    /// </summary>
    public sealed class LogicSceneBankViewModel : ObservableObject
    {
        private LogicSceneViewModel _selected; private string _search;
        public ObservableCollection<LogicSceneViewModel> Rules { get; private set; }
        public ICollectionView View { get; private set; }
        public LogicSceneViewModel Selected
        {
            get { return _selected; }
            // Commands are refreshed because Copy and Delete depend on the selection.
            set { SetProperty(ref _selected, value); RelayCommand.Refresh(); }
        }
        public string Search
        {
            get { return _search; }
            set { if (SetProperty(ref _search, value)) View.Refresh(); }
        }
        public ICommand NewCommand { get; private set; }
        public ICommand CopyCommand { get; private set; }
        public ICommand DeleteCommand { get; private set; }
        public ICommand SaveCommand { get; set; }
        public ICommand ValidateCommand { get; set; }
        public LogicSceneBankViewModel(Action<Exception> error)
        {
            Rules = new ObservableCollection<LogicSceneViewModel>(
                Enumerable.Range(0, 40).Select(i => new LogicSceneViewModel(i, error)));
            View = CollectionViewSource.GetDefaultView(Rules);
            // Case-insensitive substring match on the displayed name, so default names can be
            // found as well.
            View.Filter = v => string.IsNullOrWhiteSpace(Search) || ((LogicSceneViewModel)v).Name.IndexOf(Search, StringComparison.CurrentCultureIgnoreCase) >= 0;
            Selected = Rules[0];
            NewCommand = new RelayCommand(() => Create(false, error));
            CopyCommand = new RelayCommand(() => CopyToNext(error),
                () => Selected != null && Selected.Index < Rules.Count - 1);
            // Delete resets the selected scene to an empty, unreserved rule and re-filters the
            // view.
            DeleteCommand = new RelayCommand(() => { Selected.Apply(new SceneSavedRule(), false); View.Refresh(); },
                () => Selected != null);
        }
        /// <summary>
        /// Copies the selected scene into the slot after it, keeping the target's Name, which for
        /// an unnamed target is its default display text.
        /// </summary>
        private void CopyToNext(Action<Exception> error)
        {
            if (Selected == null || Selected.Index >= Rules.Count - 1) return;
            try
            {
                var target = Rules[Selected.Index + 1];
                var saved = Selected.ToSaved();
                saved.Name = target.Name;
                // Scenes at index 10 and above reject steps whose type is 6 or higher.
                if (target.Index >= 10 && saved.Rule.Steps.Any(
                        s => s.Type >= 6))
                    throw new ArgumentException("ScenePatternFirstTenOnly");
                LogicSceneCodec.ValidateForSlot(target.Index, saved.Rule);
                // The target is marked reserved, and search is cleared so the target is visible
                // before it is selected.
                target.Apply(saved, true); Search = ""; Selected = target;
                View.Refresh(); View.MoveCurrentTo(target);
            }
            catch (Exception ex) { error(ex); }
        }
        /// <summary>
        /// Fills the first available scene, skipping the selected one when copying; the name is
        /// cleared so the target shows its default name.
        /// </summary>
        private void Create(bool copy, Action<Exception> error)
        {
            try
            {
                var target = Rules.FirstOrDefault(
                    r => (!copy || r != Selected) && r.IsAvailable);
                if (target == null) throw new ArgumentException("AutomationNoEmptyRule");
                var saved = copy ? Selected.ToSaved() : new SceneSavedRule();
                saved.Name = null; target.Apply(saved, true); Search = ""; Selected = target; View.Refresh();
            }
            catch (Exception ex) { error(ex); }
        }
    }
}
