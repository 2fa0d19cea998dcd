/*
 * Parses scene input text and backs the scaling and weekday editors. SceneInput turns
 * current-culture strings into checked numbers and throws ArgumentException with a localization
 * key on bad input. SceneScaleViewModel keeps the minimum and maximum as text: Apply formats them
 * and ToModel parses and validates them for AI or AO use.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using DalbeLix.Core.Models;
using DalbeLix.Wpf.Infrastructure;

namespace DalbeLix.Wpf.Models{
internal static class SceneInput{
public static double Number(string text){if(!double.TryParse(text,NumberStyles.Float,CultureInfo.CurrentCulture,out double v)||double.IsNaN(v)||double.IsInfinity(v))throw new ArgumentException("SceneInvalidValue");return v;}
/// <summary>
/// Only whole numbers from 0 to 65535 pass. Because Float styles are allowed, "12.0" gives 12 and
/// "1e3" gives 1000.
/// </summary>
public static ushort Word(string text){double v=Number(text);if(v<0||v>65535||v!=Math.Truncate(v))throw new ArgumentException("SceneInvalidValue");return (ushort)v;}
public static byte Byte(string text,int min,int max){int v=Word(text);if(v<min||v>max)throw new ArgumentException("SceneInvalidTime");return (byte)v;}
/// <summary>
/// The value is scaled to tenths first, so "2.3" gives 23 and "2.35" is rejected.
/// </summary>
public static ushort Tenths(string text){double v=Number(text)*10;if(v<0||v>65535||Math.Abs(v-Math.Round(v))>0.000001)throw new ArgumentException("EventInvalidTenths");return (ushort)Math.Round(v);}
/// <summary>
/// The round-trip format lets Number read back the same double.
/// </summary>
public static string Text(double v)=>v.ToString("R",CultureInfo.CurrentCulture);
/// <summary>
/// Option values are positions in the key list, starting at 0.
/// </summary>
public static OptionItem<int>[] Options(params string[] keys)=>keys.Select((k,i)=>new OptionItem<int>(LocalizationService.Text(k),i)).ToArray();}
public sealed class SceneScaleViewModel:ObservableObject{
bool _enabled;string _unit;
public bool Enabled{get=>_enabled;set{if(SetProperty(ref _enabled,value))OnPropertyChanged(nameof(ValueLabel));}}public AiChannelType Signal{get;set;}public string Minimum{get;set;}public string Maximum{get;set;}public string Unit{get=>_unit;set{if(SetProperty(ref _unit,value))OnPropertyChanged(nameof(ValueLabel));}}public bool IsAo{get;private set;}
/// <summary>
/// For AO, only types whose numeric value does not exceed that of AoChannelType.Current4To20mA
/// remain.
/// </summary>
public AiChannelTypeDefinition[] Signals=>AiChannelTypeDefinition.All().Where(s=>!IsAo||(int)s.Type<=(int)AoChannelType.Current4To20mA).ToArray();
public string ValueLabel=>LocalizationService.Text(Enabled?"SceneActualValue":"SceneRawValue")+(Enabled&&!string.IsNullOrWhiteSpace(Unit)?" ("+Unit+")":"");
public SceneScaleViewModel(){Apply(new SceneScale());}public void SetAo(bool ao){IsAo=ao;OnPropertyChanged(nameof(Signals));}
public SceneScale ToModel(){var s=new SceneScale{Enabled=Enabled,Signal=Signal,Minimum=SceneInput.Number(Minimum),Maximum=SceneInput.Number(Maximum),Unit=Unit};s.Validate(IsAo);return s;}
/// <summary>
/// A null scale is treated as the default. _enabled is set directly, and one all-properties
/// notification follows.
/// </summary>
public void Apply(SceneScale s){s=s??new SceneScale();_enabled=s.Enabled;Signal=s.Signal;Minimum=SceneInput.Text(s.Minimum);Maximum=SceneInput.Text(s.Maximum);Unit=s.Unit;OnPropertyChanged(string.Empty);}
}
public sealed class SceneWeekday:ObservableObject{bool _selected;public int Index{get;private set;}public string Name=>LocalizationService.Text("SceneWeek"+Index);public bool Selected{get=>_selected;set=>SetProperty(ref _selected,value);}public SceneWeekday(int index){Index=index;}public void Refresh()=>OnPropertyChanged(nameof(Name));}
}
