/*
 * Builds a typed equipment template from a parsed JSON definition plus its FB and UDT source text.
 * It fills in defaults and derives names that are absent, then can check the definition and give a
 * short summary. Parse reads every key through sp, which treats a missing key and a JSON null
 * alike. Validate gathers every problem as a message instead of stopping at the first one. The
 * original JObject is kept in Json next to the typed lists.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace JalroLin.Core.Generation.Templates
{
    /// <summary>
    /// An equipment template — a complete reusable definition.
    /// </summary>
    public sealed class EquipmentTemplate
    {
        /// <summary>
        /// Parse sets these from keys of the same meaning. Missing keys stay null, except Version,
        /// which defaults to "1.0", Category, which defaults to "equipment", and Kind and Fb, which
        /// are derived.
        /// </summary>
        public string Id, Version, Title, Kind, Fb, Udt, Category, Description, Docs;
        public string PlantModel, Interlock;
        public string FbSource, UdtSource;
        public string OriginPath;
        public JObject Json;

        public List<TemplateSignal> Signals = new List<TemplateSignal>();
        public List<TemplateParameter> Parameters = new List<TemplateParameter>();
        public List<TemplateMember> Commands = new List<TemplateMember>();
        public List<TemplateMember> Statuses = new List<TemplateMember>();
        public List<TemplateAlarm> Alarms = new List<TemplateAlarm>();
        public List<string> ComplianceNotes = new List<string>();
        public List<string> Assumptions = new List<string>();
        public List<string> CpuFamilies = new List<string>();
        public List<string> Requires = new List<string>();
        public JObject Faceplate = new JObject();
        public JArray Tests = new JArray();
        /// <summary>
        /// Parse always overwrites this with its origin argument, which itself defaults to
        /// "builtin".
        /// </summary>
        public string Origin = "builtin";

        /// <summary>
        /// Validate matches alarm priority and category against these arrays with a case-sensitive
        /// Contains, so "High" is reported even though "high" is listed.
        /// </summary>
        public static readonly string[] Priorities = { "critical", "high", "medium", "low" };
        public static readonly string[] Categories = { "process", "sensor_fault" };

        public static EquipmentTemplate Parse(JObject j, string fbSource, string udtSource,
                                              string origin = "builtin", string originPath = null)
        {
            var t = new EquipmentTemplate
            {
                Json = j,
                FbSource = fbSource,
                UdtSource = udtSource,
                Origin = origin,
                OriginPath = originPath,
                Id = sp(j, "id"),
                Version = sp(j, "version", "1.0"),
                Title = sp(j, "title"),
                Kind = sp(j, "kind"),
                Fb = sp(j, "fb"),
                Udt = sp(j, "udt"),
                Category = sp(j, "category", "equipment"),
                Description = sp(j, "description"),
                Docs = sp(j, "docs"),
                PlantModel = sp(j, "plant_model"),
            };
            // The interlock may be an object carrying a "param" key or a bare string. For a
            // string, the as-cast gives null and sp(null, …) returns null, so the string branch is
            // used; any other token type leaves Interlock null.
            t.Interlock = sp(j["interlock"] as JObject, "param")
                          ?? (j["interlock"]?.Type == JTokenType.String ? (string)j["interlock"] : null);
            t.Faceplate = j["faceplate"] as JObject ?? new JObject();
            t.Tests = j["tests"] as JArray ?? new JArray();

            // Kind is derived only when it is absent and Id is present, by capitalising each
            // underscore-separated part, e.g. "pump_vfd" becomes "PumpVfd". Empty parts from
            // doubled underscores stay empty.
            if (string.IsNullOrEmpty(t.Kind) && !string.IsNullOrEmpty(t.Id))
                t.Kind = string.Concat(t.Id.Split('_').Select(p =>
                    p.Length == 0 ? p : char.ToUpperInvariant(p[0]) + p.Substring(1)));
            // Runs after the Kind derivation so the default FB name uses it, e.g. "FB_PumpVfd".
            if (string.IsNullOrEmpty(t.Fb)) t.Fb = "FB_" + t.Kind;

            foreach (var s in j["signals"] as JArray ?? new JArray())
                t.Signals.Add(new TemplateSignal
                {
                    Role = sp(s, "role"),
                    Dir = (sp(s, "dir", "I") + "I").ToUpperInvariant()[0],
                    Type = sp(s, "type", "Bool"),
                    Param = sp(s, "param"),
                    TagSuffix = sp(s, "tag_suffix"),
                    Comment = sp(s, "comment"),
                    Required = (bool?)s["required"] ?? true,
                });
            foreach (var p in j["parameters"] as JArray ?? new JArray())
                t.Parameters.Add(new TemplateParameter { Name = sp(p, "name"), Type = sp(p, "type"),
                    Default = sp(p, "default"), Unit = sp(p, "unit"), Comment = sp(p, "comment") });
            foreach (var c in j["commands"] as JArray ?? new JArray())
            {
                // The parameter name falls back to the member name when "param" is absent.
                var m = new TemplateMember { Name = sp(c, "name"), Param = sp(c, "param") ?? sp(c, "name"),
                    Type = sp(c, "type", "Bool"), Comment = sp(c, "comment") };
                // An explicit "pulse" wins. Otherwise a Bool command is a pulse only if its name
                // starts with "Cmd" under a case-sensitive comparison, so "CmdStart" pulses and
                // "cmdStart" does not.
                m.Pulse = (bool?)c["pulse"] ?? (m.Type == "Bool" && (m.Name ?? "").StartsWith("Cmd", StringComparison.Ordinal));
                t.Commands.Add(m);
            }
            foreach (var x in j["statuses"] as JArray ?? new JArray())
                t.Statuses.Add(new TemplateMember { Name = sp(x, "name"), Param = sp(x, "param") ?? sp(x, "name"),
                    Type = sp(x, "type", "Bool"), Comment = sp(x, "comment") });
            foreach (var a in j["alarms"] as JArray ?? new JArray())
            {
                var al = new TemplateAlarm { Id = sp(a, "id"), Trigger = sp(a, "trigger"),
                    Class = sp(a, "class", "Errors"), Priority = sp(a, "priority", "medium"),
                    Category = sp(a, "category", "process"), Cause = sp(a, "cause"),
                    Consequence = sp(a, "consequence"), Action = sp(a, "action"), ResponseTime = sp(a, "response_time") };
                // Copies every property of the "text" object into Text under its own key. Validate
                // requires at least one entry.
                foreach (var kv in a["text"] as JObject ?? new JObject()) al.Text[kv.Key] = (string)kv.Value;
                t.Alarms.Add(al);
            }
            // Each of these four lists stays empty when its array is missing, because the loop
            // runs over a fresh empty JArray.
            foreach (var v in j["compliance_notes"] as JArray ?? new JArray()) t.ComplianceNotes.Add((string)v);
            foreach (var v in j["assumptions"] as JArray ?? new JArray())      t.Assumptions.Add((string)v);
            foreach (var v in j["cpu_families"] as JArray ?? new JArray())     t.CpuFamilies.Add((string)v);
            foreach (var v in j["requires"] as JArray ?? new JArray())         t.Requires.Add((string)v);
            return t;
        }

        /// <summary>Template definition problems (not project problems).</summary>
        public List<string> Validate()
        {
            var problems = new List<string>();
            // The id must start with a lowercase letter and contain only lowercase letters, digits
            // and underscores, e.g. "pump_1" passes and "Pump" or "1pump" fail.
            if (string.IsNullOrWhiteSpace(Id) || !Regex.IsMatch(Id, "^[a-z][a-z0-9_]*$"))
                problems.Add("id '" + Id + "' must be lower_snake_case");
            // Exactly two dot-separated numeric parts are accepted, e.g. "1.0" passes and "1" or
            // "1.0.2" fail. Parse's default "1.0" always passes.
            if (!Regex.IsMatch(Version ?? "", "^\\d+\\.\\d+$"))
                problems.Add("version '" + Version + "' must be two-part (major.minor)");
            if (string.IsNullOrWhiteSpace(Description)) problems.Add("description missing");
            if (string.IsNullOrWhiteSpace(FbSource))     problems.Add("fb.scl missing");

            // Uniqueness is case-insensitive, so "Run" and "run" count as a duplicate. Add returns
            // false for the repeat, and a blank role short-circuits before it is added.
            var seenRole = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in Signals)
            {
                if (string.IsNullOrWhiteSpace(s.Role) || !seenRole.Add(s.Role))
                    problems.Add("signal role '" + s.Role + "' missing or duplicate");
                if (s.Dir != 'I' && s.Dir != 'Q') problems.Add("signal '" + s.Role + "': dir must be I or Q");
                if (string.IsNullOrWhiteSpace(s.Param) || string.IsNullOrWhiteSpace(s.TagSuffix))
                    problems.Add("signal '" + s.Role + "': param and tag_suffix are required");
            }
            var seenM = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Commands and statuses share one name space, so a status may not reuse a command's
            // name.
            foreach (var m in Commands.Concat(Statuses))
                if (string.IsNullOrWhiteSpace(m.Name) || !seenM.Add(m.Name))
                    problems.Add("HMI member '" + m.Name + "' missing or duplicate");

            var seenA = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in Alarms)
            {
                if (string.IsNullOrWhiteSpace(a.Id) || !seenA.Add(a.Id)) problems.Add("alarm id '" + a.Id + "' missing or duplicate");
                if (string.IsNullOrWhiteSpace(a.Trigger)) problems.Add("alarm '" + a.Id + "': trigger missing");
                if (!Priorities.Contains(a.Priority)) problems.Add($"alarm '{a.Id}': priority '{a.Priority}' not one of {string.Join("/", Priorities)}");
                if (!Categories.Contains(a.Category)) problems.Add($"alarm '{a.Id}': category '{a.Category}' not one of {string.Join("/", Categories)}");
                // Text comes from the alarm's "text" object in Parse, so an absent or empty object
                // ends up here.
                if (a.Text.Count == 0) problems.Add("alarm '" + a.Id + "': no text");
                if (string.IsNullOrWhiteSpace(a.Cause) || string.IsNullOrWhiteSpace(a.Consequence) || string.IsNullOrWhiteSpace(a.Action))
                    problems.Add("alarm '" + a.Id + "': ISA-18.2 rationalisation needs cause, consequence and action");
            }
            // An empty list means the definition passed every check.
            return problems;
        }

        /// <summary>
        /// Gives counts rather than contents for signals, alarms and tests, while requires is
        /// copied as an array of its strings.
        /// </summary>
        public JObject Summary() => new JObject
        {
            ["id"] = Id, ["version"] = Version, ["title"] = Title, ["kind"] = Kind, ["fb"] = Fb,
            ["category"] = Category, ["description"] = Description, ["origin"] = Origin,
            ["signals"] = Signals.Count, ["alarms"] = Alarms.Count, ["tests"] = Tests.Count,
            ["requires"] = new JArray(Requires),
        };

        /// <summary>
        /// Returns d when the token is null, the key is absent or the value is a JSON null, and
        /// otherwise returns the value as a string. An empty string is kept as-is rather than
        /// replaced by d.
        /// </summary>
        internal static string sp(JToken o, string k, string d = null)
            => (o?[k]?.Type == JTokenType.Null ? (string)null : (string)o?[k]) ?? d;
    }
}
