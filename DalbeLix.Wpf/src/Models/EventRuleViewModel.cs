/*
 * Edits event rules held in a bank of fixed slots. EventRuleViewModel keeps a cloned EventRule for
 * its selector fields and holds times and numbers as text. Apply loads a model into that text and
 * the 32 output checkboxes. ToModel parses back only the fields that the current kind and mode
 * use, then runs EventRuleCodec.Validate. EventRuleBankViewModel creates one view model per slot,
 * filters the slots by name or number, and fills free slots for New and Copy, passing failures to
 * the error callback it receives.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;
using DalbeLix.Core.Models;
using DalbeLix.Wpf.Infrastructure;
namespace DalbeLix.Wpf.Models{
public sealed class EventRuleViewModel:ObservableObject{
/// <summary>
/// Numeric and time fields stay as strings until ToModel, so the setters accept any text. _rule
/// supplies every other field. _refreshingOptions marks an option rebuild in progress, and
/// _hasDefaultName makes Name a localized label.
/// </summary>
EventRule _rule=new EventRule();string _name;string _startTime;string _endTime;string _hold;string _debounce;string _exit;string _duration;string _valueA;string _valueB;string _open;string _close;bool _refreshingOptions;bool _hasDefaultName;
public EventRuleKind Kind{get;private set;}public int Index{get;private set;}public string IndexText=>(Index+1).ToString("00");
/// <summary>
/// When no name is stored, the label uses the one-based slot number, so slot index 4 formats the
/// EventDefaultName text with 5. PersistedName returns null in that case, so the label is not saved
/// as a name.
/// </summary>
public string Name{get=>_hasDefaultName?string.Format(LocalizationService.Text("EventDefaultName"),Index+1):_name;
set{_hasDefaultName=false;_name=value;OnPropertyChanged(nameof(Name));}}public string PersistedName=>_hasDefaultName?null:_name;internal bool Reserved{get;set;}
/// <summary>
/// A slot counts as free only when it is unreserved and every field equals these literal values.
/// Start and end must fall on one date, whichever day the default rule was made on.
/// </summary>
internal bool IsAvailable=>!Reserved&&!Enabled&&_hasDefaultName&&Mode==1&&Source==1&&Channel==1&&State==0&&Comparison==0&&Action==1&&
ValueA=="0"&&ValueB=="0"&&OpenSeconds=="1"&&CloseSeconds=="1"&&HoldSeconds=="0"&&DebounceSeconds=="0"&&
ExitSeconds=="0"&&ActionSeconds=="0"&&StartTime=="08:00:00"&&EndTime=="09:00:00"&&StartDate==EndDate&&
DoChannels.All(d=>!d.IsSelected);
public bool Enabled{get=>_rule.Enabled;set{if(_rule.Enabled!=value){_rule.Enabled=value;OnPropertyChanged(nameof(Enabled));}}}
/// <summary>
/// Changing Mode resets Source to 1 and rebuilds the option lists, whose final all-properties
/// notification covers Mode and every flag that depends on it. Mode, Source, State, Comparison and
/// Action ignore writes during that rebuild, so a selector that reacts to a replaced item cannot
/// overwrite the stored value.
/// </summary>
public int Mode{get=>_rule.Mode;set{if(!_refreshingOptions&&_rule.Mode!=value){_rule.Mode=value;_rule.Source=1;RefreshOptions();}}}
public int Source{get=>_rule.Source;set{if(_refreshingOptions)return;_rule.Source=value;OnPropertyChanged(nameof(Source));}}
public int Channel{get=>_rule.Channel;set{_rule.Channel=value;OnPropertyChanged(nameof(Channel));}}
public int State{get=>_rule.State;set{if(_refreshingOptions)return;_rule.State=value;OnPropertyChanged(nameof(State));}}
/// <summary>
/// Comparison values 2 and 3 test a range from A to B, which is why NeedsB is notified with it.
/// </summary>
public int Comparison{get=>_rule.Comparison;set{if(_refreshingOptions)return;_rule.Comparison=value;OnPropertyChanged(nameof(Comparison));OnPropertyChanged(nameof(NeedsB));}}
public int Action{get=>_rule.Action;set{if(_refreshingOptions)return;_rule.Action=value;OnPropertyChanged(nameof(Action));OnPropertyChanged(nameof(CloseTimeLabel));}}
/// <summary>
/// Dates are stored with the time cleared. The time of day lives in StartTime and EndTime, and
/// ToModel adds it back.
/// </summary>
public DateTime StartDate{get=>_rule.Start.Date;set{_rule.Start=value.Date;OnPropertyChanged(nameof(StartDate));}}
public DateTime EndDate{get=>_rule.End.Date;set{_rule.End=value.Date;OnPropertyChanged(nameof(EndDate));}}
public string StartTime{get=>_startTime;set=>SetProperty(ref _startTime,value);}
public string EndTime{get=>_endTime;set=>SetProperty(ref _endTime,value);}
public string ValueA{get=>_valueA;set=>SetProperty(ref _valueA,value);}public string ValueB{get=>_valueB;set=>SetProperty(ref _valueB,value);}
public string OpenSeconds{get=>_open;set=>SetProperty(ref _open,value);}public string CloseSeconds{get=>_close;set=>SetProperty(ref _close,value);}
public string HoldSeconds{get=>_hold;set=>SetProperty(ref _hold,value);}public string DebounceSeconds{get=>_debounce;set=>SetProperty(ref _debounce,value);}
public string ExitSeconds{get=>_exit;set=>SetProperty(ref _exit,value);}public string ActionSeconds{get=>_duration;set=>SetProperty(ref _duration,value);}
/// <summary>
/// For scenes, mode 1 is time, 2 is digital and 3 is analog. For inputs, every mode except 3 is
/// digital. These flags decide which fields ToModel reads.
/// </summary>
public bool IsScene=>Kind==EventRuleKind.Scene;public bool IsInput=>!IsScene;public bool IsTime=>IsScene&&Mode==1;
public bool IsDigital=>IsInput?Mode!=3:Mode==2;public bool IsAnalog=>Mode==3;public bool HasChannel=>!IsTime;public bool HasSource=>IsScene&&!IsTime;
public bool NeedsB=>Comparison>=2;public bool ShowsHold=>IsScene&&!IsTime;public bool ShowsExit=>IsInput&&IsDigital;
/// <summary>
/// Action values 1 and 2 have their own labels, and every other value falls back to
/// AutomationCloseSeconds.
/// </summary>
public string CloseTimeLabel=>LocalizationService.Text(Action==1?"EventDelayClose":Action==2?"EventCloseWait":"AutomationCloseSeconds");
public ObservableCollection<OptionItem<int>> Modes{get;private set;}public ObservableCollection<OptionItem<int>> Sources{get;private set;}
public ObservableCollection<OptionItem<int>> States{get;private set;}public ObservableCollection<OptionItem<int>> Comparisons{get;private set;}
public ObservableCollection<OptionItem<int>> Actions{get;private set;}public int[] Channels{get;private set;}
public ObservableCollection<AutomationDoChannelViewModel> DoChannels{get;private set;}public ICommand SelectAllCommand{get;private set;}public ICommand SelectNoneCommand{get;private set;}
public EventRuleViewModel(EventRuleKind kind,int index){Kind=kind;Index=index;Modes=new ObservableCollection<OptionItem<int>>();Sources=new ObservableCollection<OptionItem<int>>();
States=new ObservableCollection<OptionItem<int>>();Comparisons=new ObservableCollection<OptionItem<int>>();Actions=new ObservableCollection<OptionItem<int>>();
// Channel numbers are one-based: bit i of DoMask maps to DoChannels[i], which is channel i+1.
Channels=new int[32];DoChannels=new ObservableCollection<AutomationDoChannelViewModel>();for(int i=0;i<32;i++){Channels[i]=i+1;DoChannels.Add(new AutomationDoChannelViewModel(i+1));}
// Loading a default rule at the end of the constructor also fills the option lists.
SelectAllCommand=new RelayCommand(()=>{foreach(var d in DoChannels)d.IsSelected=true;});SelectNoneCommand=new RelayCommand(()=>{foreach(var d in DoChannels)d.IsSelected=false;});Apply(new EventRule(),null);}
/// <summary>
/// A re-entrant call returns at once. Each list is updated in place through Add, and finally clears
/// the guard even if a step throws. Source labels depend on IsAnalog, so a mode switch relabels the
/// existing items.
/// </summary>
public void RefreshOptions(){if(_refreshingOptions)return;_refreshingOptions=true;try{Add(Modes,1,IsScene?"EventTimeLink":"EventDiTrigger");Add(Modes,2,IsScene?"EventDigitalLink":"EventDoTrigger");Add(Modes,3,IsScene?"EventAnalogLink":"EventAiTrigger");
Add(Sources,1,IsAnalog?"EventAiTrigger":"EventDiTrigger");Add(Sources,2,IsAnalog?"EventAoSource":"EventDoTrigger");
Add(States,0,"EventStateOn");Add(States,1,"EventStateOff");Add(Comparisons,0,"EventAtLeastA");Add(Comparisons,1,"EventAtMostA");Add(Comparisons,2,"EventBetweenAB");Add(Comparisons,3,"EventOutsideAB");
Add(Actions,0,"EventNoAction");if(IsScene){Add(Actions,1,"EventIrrigation");Add(Actions,2,"EventRunning");Add(Actions,3,"EventFlowing");Add(Actions,4,"EventBatch");}
else {Add(Actions,1,"AutomationActionOpen");Add(Actions,2,"AutomationActionClose");Add(Actions,3,"AutomationActionToggle");}}finally{_refreshingOptions=false;}RaiseAll();}
/// <summary>
/// Keeps an existing item with the same value and replaces it only when its localized text has
/// changed, and appends the item when the value is new. Items are never removed, so an unchanged
/// item keeps its identity for any selection bound to it.
/// </summary>
static void Add(ObservableCollection<OptionItem<int>> list,int value,string key){string text=LocalizationService.Text(key);for(int i=0;i<list.Count;i++)if(list[i].Value==value){if(list[i].Text!=text)list[i]=new OptionItem<int>(text,value);return;}list.Add(new OptionItem<int>(text,value));}
/// <summary>
/// A blank name selects the default label, and clearing Reserved lets a reloaded slot count as free
/// again.
/// </summary>
public void Apply(EventRule value,string name){_rule=value.Clone();_name=name;_hasDefaultName=string.IsNullOrWhiteSpace(name);Reserved=false;_startTime=value.Start.ToString("HH:mm:ss");_endTime=value.End.ToString("HH:mm:ss");
// Tenths fields are shown in seconds, so HoldTenths 15 becomes "1.5", formatted in the current
// culture that Tenths later parses with.
_valueA=value.ValueA.ToString();_valueB=value.ValueB.ToString();_open=value.OpenSeconds.ToString();_close=value.CloseSeconds.ToString();_hold=(value.HoldTenths/10.0).ToString();
_debounce=(value.DebounceTenths/10.0).ToString();_exit=(value.ExitTenths/10.0).ToString();_duration=(value.ActionTenths/10.0).ToString();
// DoMask 0x5 selects channels 1 and 3. Fields are written to backing members without notification,
// and RefreshOptions raises them all at the end.
for(int i=0;i<32;i++)DoChannels[i].IsSelected=(value.DoMask&(1u<<i))!=0;RefreshOptions();}
/// <summary>
/// Only fields used by the current kind and mode are parsed, and the rest keep the values cloned
/// from _rule. Exceptions carry localization keys as their messages. A time rule joins each date
/// with its parsed clock time, such as StartDate plus 08:00:00.
/// </summary>
public EventRule ToModel(){EventRule value=_rule.Clone();if(IsTime){if(!DateTime.TryParseExact(StartTime,"HH:mm:ss",CultureInfo.InvariantCulture,DateTimeStyles.None,out DateTime st))throw new ArgumentException("EventInvalidTime");
value.Start=StartDate.Add(st.TimeOfDay);if(!DateTime.TryParseExact(EndTime,"HH:mm:ss",CultureInfo.InvariantCulture,DateTimeStyles.None,out DateTime et))throw new ArgumentException("EventInvalidTime");value.End=EndDate.Add(et.TimeOfDay);}
if(IsAnalog){value.ValueA=Word(ValueA);value.ValueB=Word(ValueB);}if(IsScene){value.OpenSeconds=Word(OpenSeconds);value.CloseSeconds=Word(CloseSeconds);if(!IsTime)value.HoldTenths=Tenths(HoldSeconds);}
else value.ActionTenths=Tenths(ActionSeconds);if(IsDigital){value.DebounceTenths=Tenths(DebounceSeconds);if(IsInput)value.ExitTenths=Tenths(ExitSeconds);}
// DoMask is rebuilt from the checkboxes before validation.
value.DoMask=0;for(int i=0;i<32;i++)if(DoChannels[i].IsSelected)value.DoMask|=1u<<i;EventRuleCodec.Validate(Kind,value);return value;}
static ushort Word(string text){ushort value;if(!ushort.TryParse(text,NumberStyles.Integer,CultureInfo.CurrentCulture,out value))throw new ArgumentException("EventInvalidInteger");return value;}
/// <summary>
/// Accepts 0 to 6553.5 seconds in steps of 0.1, with a 1e-6 tolerance for binary rounding. For
/// example, "1.5" gives 15, "1.25" and "-1" are rejected, and 6553.5 gives 65535, the largest
/// ushort.
/// </summary>
static ushort Tenths(string text){double value;if(!double.TryParse(text,NumberStyles.Float,CultureInfo.CurrentCulture,out value)||double.IsNaN(value)||double.IsInfinity(value)||value<0||value>6553.5||Math.Abs(value*10-Math.Round(value*10))>0.000001)throw new ArgumentException("EventInvalidTenths");return (ushort)Math.Round(value*10);}
/// <summary>
/// An empty property name tells WPF bindings that every property has changed.
/// </summary>
void RaiseAll()=>OnPropertyChanged(string.Empty);}
public sealed class EventRuleBankViewModel:ObservableObject{
public EventRuleKind Kind{get;private set;}public ObservableCollection<EventRuleViewModel> Rules{get;private set;}public ICollectionView View{get;private set;}
/// <summary>
/// Setting Selected requeries command availability, because Copy and Delete depend on it.
/// </summary>
EventRuleViewModel _selected;public EventRuleViewModel Selected{get=>_selected;set{SetProperty(ref _selected,value);RelayCommand.Refresh();}}
string _search="";public string Search{get=>_search;set{if(SetProperty(ref _search,value))View.Refresh();}}
public ICommand NewCommand{get;private set;}public ICommand CopyCommand{get;private set;}public ICommand DeleteCommand{get;private set;}public ICommand SaveCommand{get;set;}public ICommand ValidateCommand{get;set;}
/// <summary>
/// One view model is created per slot. Selected starts at the first slot, so the count must be at
/// least one. The filter keeps rules whose name (ignoring case) or two-digit number contains the
/// trimmed search text.
/// </summary>
public EventRuleBankViewModel(EventRuleKind kind,Action<Exception> error){Kind=kind;Rules=new ObservableCollection<EventRuleViewModel>();for(int i=0;i<EventRuleCodec.Count(kind);i++)Rules.Add(new EventRuleViewModel(kind,i));
View=CollectionViewSource.GetDefaultView(Rules);View.Filter=o=>{var r=(EventRuleViewModel)o;return string.IsNullOrWhiteSpace(Search)||(r.Name??"").IndexOf(Search.Trim(),StringComparison.CurrentCultureIgnoreCase)>=0||r.IndexText.Contains(Search.Trim());};Selected=Rules[0];
// New takes the first free slot, resets it and marks it Reserved, so the next New skips it even
// though it still holds only defaults. Clearing Search and refreshing the view keeps the chosen
// slot visible.
NewCommand=new RelayCommand(()=>{foreach(var rule in Rules)if(rule.IsAvailable){rule.Apply(new EventRule(),null);rule.Reserved=true;Search="";Selected=rule;View.Refresh();return;}error(new ArgumentException("AutomationNoEmptyRule"));});
// Copy never targets the selected slot itself, and the copy gets the default name. ToModel may
// throw on invalid input, and that exception goes to the error callback.
CopyCommand=new RelayCommand(()=>{try{foreach(var rule in Rules)if(!ReferenceEquals(rule,Selected)&&rule.IsAvailable){rule.Apply(Selected.ToModel(),null);rule.Reserved=true;Search="";Selected=rule;View.Refresh();return;}
// Delete resets the slot to defaults, which also clears Reserved and makes the slot free again.
error(new ArgumentException("AutomationNoEmptyRule"));}catch(Exception ex){error(ex);}},()=>Selected!=null);DeleteCommand=new RelayCommand(()=>{Selected.Apply(new EventRule(),null);View.Refresh();},()=>Selected!=null);}}
}
