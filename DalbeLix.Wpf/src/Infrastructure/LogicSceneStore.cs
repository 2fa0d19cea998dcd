/*
 * Stores logic-scene automation rules as JSON documents, one file per device serial, each holding
 * exactly forty saved rules with their condition and step scales. Read parses a file and Validate
 * checks its shape and every rule before it is returned. Write validates before replacing the file
 * through a temporary copy. ValidateImport adds a rule that keeps higher step types within the
 * first ten rules, and all failures surface as ArgumentException carrying a message key.
 */
using System.Web.Script.Serialization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DalbeLix.Core.Models;
namespace DalbeLix.Wpf.Infrastructure
{
    public sealed class SceneSavedRule
    {
        public string Name { get; set; }
        public LogicScene Rule { get; set; }
        public SceneScale[] ConditionScales { get; set; }
        public SceneScale[] StepScales { get; set; }
        public int ActionCount { get; set; }
        /// <summary>
        /// These defaults give the shape Validate requires: three condition scales, six step
        /// scales, the first step enabled and ActionCount 1.
        /// </summary>
        public SceneSavedRule()
        {
            Rule = new LogicScene();
            Rule.Steps[0] = new SceneStep { Enabled = true, Type = (byte)SceneStepKind.DoBits, Mask = 1, Value = 10 };
            ActionCount = 1;
            ConditionScales = Enumerable.Range(0, 3).Select(delegate(int i) { return new SceneScale(); }).ToArray();
            StepScales = Enumerable.Range(0, 6).Select(delegate(int i) { return new SceneScale(); }).ToArray();
        }
    }
    public sealed class LogicSceneDocument
    {
        public string Format { get; set; }
        public int Version { get; set; }
        public SceneSavedRule[] Rules { get; set; }
        /// <summary>
        /// These defaults match the only format and version that Validate accepts.
        /// </summary>
        public LogicSceneDocument()
        {
            Format = "RALBELOR-AUTOMATION-261010";
            Version = 1;
        }
    }
    public static class LogicSceneStore
    {
        public static string DevicePath(string serial)
        {
            // Base64 of the serial, with '/' and '+' replaced so the result works as a file name;
            // padding '=' is kept.
            string encoded = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(serial ?? "UNKNOWN")).Replace('/', '_').Replace('+', '-');
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DalbeLix", "Automation261010", encoded + ".json");
        }
        public static void Validate(LogicSceneDocument doc)
        {
            // The document must hold exactly forty rules, and each rule needs three condition
            // scales and six step scales with no null entries.
            if (doc == null || doc.Format != "RALBELOR-AUTOMATION-261010" || doc.Version != 1 || doc.Rules == null || doc.Rules.Length != 40) throw new ArgumentException("SceneInvalidFile");
            foreach (SceneSavedRule rule in doc.Rules)
            {
                if (rule == null || rule.ConditionScales == null || rule.ConditionScales.Length != 3 || rule.StepScales == null || rule.StepScales.Length != 6 || rule.ConditionScales.Any(delegate(SceneScale s) { return s == null; }) || rule.StepScales.Any(delegate(SceneScale s) { return s == null; })) throw new ArgumentException("SceneInvalidFile");
                LogicSceneCodec.Validate(rule.Rule);
                if (rule.ActionCount < 0 || rule.ActionCount > 6) throw new ArgumentException("SceneInvalidFile");
                // Condition scales are validated with true only for conditions of the Value kind;
                // step scales always use true.
                for (int i=0;i<3;i++) rule.ConditionScales[i].Validate(rule.Rule.Conditions[i].Type == (byte)SceneConditionKind.Value);
                foreach (SceneScale scale in rule.StepScales) scale.Validate(true);
            }
        }
        public static LogicSceneDocument Read(string path)
        {
            // Files larger than 1 MiB are rejected before reading.
            if (new FileInfo(path).Length > 1048576) throw new ArgumentException("SceneInvalidFile");
            string text = File.ReadAllText(path, System.Text.Encoding.UTF8);
            var serializer = new JavaScriptSerializer();
            Dictionary<string, object> raw = serializer.DeserializeObject(text) as Dictionary<string, object>;
            // The untyped parse checks that the top-level keys are present. Without it, the typed
            // parse would silently keep the constructor's default Format and Version when they are
            // missing. A JSON array or scalar is not a dictionary and is rejected here.
            if (raw == null || !raw.ContainsKey("Format") || !raw.ContainsKey("Version") || !raw.ContainsKey("Rules")) throw new ArgumentException("SceneInvalidFile");
            LogicSceneDocument doc = serializer.Deserialize<LogicSceneDocument>(text);
            Validate(doc);
            return doc;
        }
        public static void ValidateImport(LogicSceneDocument doc)
        {
            Validate(doc);
            // Rules from index 10 onward may not contain a step type of 6 or above.
            for (int rule = 10; rule < doc.Rules.Length; rule++) if (doc.Rules[rule].Rule.Steps.Any(delegate(SceneStep step) { return step.Type >= 6; })) throw new ArgumentException("ScenePatternFirstTenOnly");
        }
        public static void Write(string path, LogicSceneDocument doc)
        {
            Validate(doc);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // A unique temporary name keeps concurrent writers from sharing a temp file.
            // File.Replace swaps an existing file and Move creates a new one, and finally removes
            // the temp if either step failed.
            string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(tmp, new JavaScriptSerializer().Serialize(doc), new System.Text.UTF8Encoding(true));
                if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
            }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
    }
}
