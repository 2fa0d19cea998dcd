/*
 * Loads and saves per-device event rule documents as JSON. Read and Write both run Validate, so a
 * document failing its checks is neither returned nor written; Read marks rule times Unspecified,
 * Write marks them Utc on a copy.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using DalbeLix.Core.Models;
namespace DalbeLix.Wpf.Infrastructure
{public static class EventRuleStore{
/// <summary>
/// The serial is Base64-encoded and '/' and '+' are swapped for '_' and '-' so it fits in a file
/// name; a null serial becomes "UNKNOWN".
/// </summary>
public static string DevicePath(string serial,EventRuleKind kind){return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"DalbeLix","EventRules",Convert.ToBase64String(Encoding.UTF8.GetBytes(serial??"UNKNOWN")).Replace('/','_').Replace('+','-')+"_"+kind+".json");}
/// <summary>
/// Throws "EventInvalidFile" unless rule count matches EventRuleCodec.Count(kind) and there is one
/// name per rule; each rule is then checked by the codec.
/// </summary>
public static void Validate(EventRuleDocument doc,EventRuleKind kind){if(doc==null||doc.Format!="RALBELOR-EVENT-RULES"||doc.Version!=1||doc.Kind!=kind||doc.Rules==null||doc.Rules.Length!=EventRuleCodec.Count(kind)||doc.Names==null||doc.Names.Length!=doc.Rules.Length)throw new ArgumentException("EventInvalidFile");foreach(EventRule r in doc.Rules)EventRuleCodec.Validate(kind,r);}
/// <summary>
/// Files over 1 MiB are rejected before any reading.
/// </summary>
public static EventRuleDocument Read(string path,EventRuleKind kind){if(new FileInfo(path).Length>1048576)throw new ArgumentException("EventInvalidFile");EventRuleDocument d=new JavaScriptSerializer().Deserialize<EventRuleDocument>(File.ReadAllText(path,Encoding.UTF8));Validate(d,kind);foreach(EventRule r in d.Rules){r.Start=DateTime.SpecifyKind(r.Start,DateTimeKind.Unspecified);r.End=DateTime.SpecifyKind(r.End,DateTimeKind.Unspecified);}return d;}
/// <summary>
/// A GUID-named temp file is written first, then swapped in; finally removes it if it remains.
/// </summary>
public static void Write(string path,EventRuleDocument doc){Validate(doc,doc.Kind);var o=new EventRuleDocument{Format=doc.Format,Version=doc.Version,Kind=doc.Kind,Names=(string[])doc.Names.Clone(),Rules=new EventRule[doc.Rules.Length]};for(int i=0;i<doc.Rules.Length;i++){o.Rules[i]=doc.Rules[i].Clone();o.Rules[i].Start=DateTime.SpecifyKind(doc.Rules[i].Start,DateTimeKind.Utc);o.Rules[i].End=DateTime.SpecifyKind(doc.Rules[i].End,DateTimeKind.Utc);}string dir=Path.GetDirectoryName(path);if(!string.IsNullOrEmpty(dir))Directory.CreateDirectory(dir);string t=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllText(t,new JavaScriptSerializer().Serialize(o),new UTF8Encoding(true));if(File.Exists(path))File.Replace(t,path,null);else File.Move(t,path);}finally{if(File.Exists(t))File.Delete(t);}}
}}
