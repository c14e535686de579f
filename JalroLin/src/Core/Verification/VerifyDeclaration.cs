/*
 * Holds what a verify task declares: target name patterns, allowed interface changes, allowed
 * attribute changes and the task text, read from and written back to JSON, plus a case-insensitive
 * wildcard name match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalroLin.Core.Verification
{
    /// <summary>The task's stated intent - the ruler of `verify`.</summary>
    public sealed class VerifyDeclaration
    {
        public string Task;

        /// <summary>
        /// Each list key takes either a JSON array or one comma-separated string, so "a, b,,"
        /// yields a and b; a null object gives empty lists and a null Task.
        /// </summary>
        public static VerifyDeclaration FromJson(JObject o)
        {
            IEnumerable<string> L(string k) { var a = o?[k] as JArray; return a != null ? a.Select(x => (string)x).Where(x => !string.IsNullOrWhiteSpace(x)) : ((string)o?[k] ?? "").Split(new[] { ',' }).Select(x => x.Trim()).Where(x => x.Length > 0); }
            return new VerifyDeclaration { Targets = L("targets").ToList(), InterfaceDelta = L("interface_delta").ToList(), AttributeChanges = L("allow_attribute_changes").ToList(), Task = (string)o?["task"] };
        }
        /// <summary>
        /// Lists are always written back as arrays, even when they were read from a comma string.
        /// </summary>
        public JObject ToJson() => new JObject { ["targets"] = new JArray(Targets), ["interface_delta"] = new JArray(InterfaceDelta), ["allow_attribute_changes"] = new JArray(AttributeChanges), ["task"] = Task };

        /// <summary>
        /// A pattern must match the whole name and only * acts as a wildcard, so "Motor*" matches
        /// "motor_1" but not "XMotor"; a null name or empty pattern list gives false.
        /// </summary>
        internal static bool Matches(IEnumerable<string> patterns, string name) =>
            name != null && patterns.Any(p => System.Text.RegularExpressions.Regex.IsMatch(name, "^" + System.Text.RegularExpressions.Regex.Escape(p).Replace("\\*", ".*") + "$", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
        /// <summary>
        /// Starting as empty lists lets ToJson and Matches run on an instance made without
        /// FromJson.
        /// </summary>
        public List<string> Targets = new List<string>();
        public List<string> InterfaceDelta = new List<string>();
        public List<string> AttributeChanges = new List<string>();
    }
}
