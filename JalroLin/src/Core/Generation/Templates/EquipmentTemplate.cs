/*
 * Turns equipment templates into EquipmentTemplate objects and builds one library of them, keyed
 * by id. Parse reads a JSON manifest plus the SCL source text into typed lists, fills in defaults
 * and derived names, and Validate lists structural problems without throwing.
 * TemplateLibrary.Builtin reads the assembly's embedded resources once, under a lock, and caches
 * the result for the process. Load copies those builtins into a fresh LoadResult and then applies
 * the user overlay and the workspace overlay. Each overlay folder goes through LoadFolder, Parse
 * and Validate. An invalid folder is logged in Problems and leaves any earlier entry in place, and
 * a replacement is logged in Overrides.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JalroLin.Core.Generation.Templates
{
    /// <summary>
    /// A parsed equipment-module template.  One
    /// folder under templates/&lt;id&gt;/ holds template.json (manifest: the interface, the
    /// HMI member list, alarms with ISA-18.2 fields, test scenarios), fb.scl and optionally
    /// udt.scl.
    /// </summary>
    public sealed class EquipmentTemplate
    {
        /// <summary>
        /// A missing key, an explicit JSON null and a null object all yield the fallback d, so
        /// callers can chain `?? other` safely. Any other value goes through the JToken string
        /// cast.
        /// </summary>
        internal static string ReadString(JToken o, string k, string d = null)
            => (o?[k]?.Type == JTokenType.Null ? null : (string)o?[k]) ?? d;

        /// <summary>
        /// FbSource and UdtSource hold the SCL text with line endings normalised by the loader.
        /// OriginPath is the source folder for disk templates and stays null for builtins.
        /// </summary>
        public string Id, Version, Title, Kind, Fb, Udt, Category, Description, Docs, PlantModel,
            Interlock, FbSource, UdtSource, OriginPath;
        public List<TemplateSignal> Signals = new List<TemplateSignal>();
        public List<TemplateParameter> Parameters = new List<TemplateParameter>();
        public List<TemplateMember> Commands = new List<TemplateMember>();
        public List<TemplateMember> Statuses = new List<TemplateMember>();
        public List<TemplateAlarm> Alarms = new List<TemplateAlarm>();
        public List<string> ComplianceNotes = new List<string>();
        public List<string> Assumptions = new List<string>();
        public List<string> CpuFamilies = new List<string>();
        /// <summary>Companion FBs this template requires (e.g. "FB_Group").</summary>
        public List<string> Requires = new List<string>();
        public JObject Faceplate = new JObject();
        public JArray Tests = new JArray();
        public JObject Json;
        /// <summary>
        /// Set by the loader to say where the template came from. It is copied into Summary so
        /// listings can show it.
        /// </summary>
        public string Origin = "builtin"; // builtin | user | workspace

        /// <summary>
        /// Validate checks alarm priority and category against these arrays with an exact,
        /// case-sensitive match, so "High" is rejected.
        /// </summary>
        public static readonly string[] Priorities = { "critical", "high", "medium", "low" };
        public static readonly string[] Categories = { "process", "sensor_fault" };

        /// <summary>
        /// Never throws on missing sections: an absent array counts as empty, and absent scalars
        /// get the defaults below. Structural checks are left to Validate.
        /// </summary>
        public static EquipmentTemplate Parse(JObject j, string fbSource, string udtSource, string origin = "builtin", string originPath = null)
        {
            // Interlock accepts either an object holding "param" or a plain string. Any other
            // shape leaves it null.
            var t = new EquipmentTemplate
            {
                Json = j, FbSource = fbSource, UdtSource = udtSource, Origin = origin, OriginPath = originPath,
                Id = ReadString(j, "id"), Version = ReadString(j, "version", "1.0"), Title = ReadString(j, "title"),
                Kind = ReadString(j, "kind"), Fb = ReadString(j, "fb"), Udt = ReadString(j, "udt"),
                Category = ReadString(j, "category", "equipment"), Description = ReadString(j, "description"),
                Docs = ReadString(j, "docs"), PlantModel = ReadString(j, "plant_model"),
                Interlock = ReadString(j["interlock"] as JObject, "param") ?? (j["interlock"]?.Type == JTokenType.String ? (string)j["interlock"] : null),
                Faceplate = j["faceplate"] as JObject ?? new JObject(),
                Tests = j["tests"] as JArray ?? new JArray()
            };
            // Derives Kind by PascalCasing the id: "pump_motor" becomes "PumpMotor". An empty
            // segment from "a__b" contributes nothing, giving "AB".
            if (string.IsNullOrEmpty(t.Kind) && !string.IsNullOrEmpty(t.Id))
                t.Kind = string.Concat(t.Id.Split('_').Select(p => p.Length == 0 ? p : char.ToUpperInvariant(p[0]) + p.Substring(1)));
            // With Kind still empty (no id either), concatenating null gives just "FB_".
            if (string.IsNullOrEmpty(t.Fb)) t.Fb = "FB_" + t.Kind;
            // Appending "I" before taking the first char makes an empty dir read as 'I' rather
            // than failing on index 0. "q" becomes 'Q', while "out" becomes 'O', which Validate
            // rejects. Required defaults to true.
            foreach (var s in j["signals"] as JArray ?? new JArray())
                t.Signals.Add(new TemplateSignal { Role = ReadString(s, "role"), Dir = ((ReadString(s, "dir", "I") + "I").ToUpperInvariant())[0],
                    Type = ReadString(s, "type", "Bool"), Param = ReadString(s, "param"), TagSuffix = ReadString(s, "tag_suffix"),
                    Required = (bool?)s["required"] ?? true, Comment = ReadString(s, "comment") });
            foreach (var p in j["parameters"] as JArray ?? new JArray())
                t.Parameters.Add(new TemplateParameter { Name = ReadString(p, "name"), Type = ReadString(p, "type"),
                    Default = ReadString(p, "default"), Unit = ReadString(p, "unit"), Comment = ReadString(p, "comment") });
            // Param falls back to Name. Pulse, when not given, is true only for a Bool command
            // (type omitted counts as Bool, exact spelling) whose name starts with "Cmd"
            // case-sensitively: "CmdStart" pulses, "cmdStart" and "Reset" do not.
            foreach (var c in j["commands"] as JArray ?? new JArray())
                t.Commands.Add(new TemplateMember { Name = ReadString(c, "name"), Param = ReadString(c, "param") ?? ReadString(c, "name"),
                    Type = ReadString(c, "type", "Bool"), Pulse = (bool?)c["pulse"] ?? (ReadString(c, "type", "Bool") == "Bool" && (ReadString(c, "name") ?? "").StartsWith("Cmd", StringComparison.Ordinal)),
                    Comment = ReadString(c, "comment") });
            foreach (var s in j["statuses"] as JArray ?? new JArray())
                t.Statuses.Add(new TemplateMember { Name = ReadString(s, "name"), Param = ReadString(s, "param") ?? ReadString(s, "name"),
                    Type = ReadString(s, "type", "Bool"), Comment = ReadString(s, "comment") });
            foreach (var a in j["alarms"] as JArray ?? new JArray())
            {
                var al = new TemplateAlarm { Id = ReadString(a, "id"), Trigger = ReadString(a, "trigger"),
                    Class = ReadString(a, "class", "Errors"), Priority = ReadString(a, "priority", "medium"),
                    Category = ReadString(a, "category", "process"), Cause = ReadString(a, "cause"),
                    Consequence = ReadString(a, "consequence"), Action = ReadString(a, "action"), ResponseTime = ReadString(a, "response_time") };
                // Alarm text is copied key by key into Text. Validate later requires at least one
                // entry.
                foreach (var tx in a["text"] as JObject ?? new JObject()) al.Text[tx.Key] = (string)tx.Value;
                t.Alarms.Add(al);
            }
            // These four lists take each array element through a string cast, in manifest order,
            // with duplicates kept.
            foreach (var n in j["compliance_notes"] as JArray ?? new JArray()) t.ComplianceNotes.Add((string)n);
            foreach (var n in j["assumptions"] as JArray ?? new JArray()) t.Assumptions.Add((string)n);
            foreach (var n in j["cpu_families"] as JArray ?? new JArray()) t.CpuFamilies.Add((string)n);
            foreach (var n in j["requires"] as JArray ?? new JArray()) t.Requires.Add((string)n);
            return t;
        }

        /// <summary>Structural problems only; an empty list means the template is usable.</summary>
        public List<string> Validate()
        {
            // Every check runs and appends a message, so one pass reports all problems rather than
            // stopping at the first.
            var p = new List<string>();
            // The id must start with a lowercase letter followed only by lowercase letters, digits
            // or underscores: "valve_2" passes, "Valve" and "2valve" fail.
            if (string.IsNullOrWhiteSpace(Id) || !Regex.IsMatch(Id, "^[a-z][a-z0-9_]*$")) p.Add("id '" + Id + "' must be lower_snake_case");
            // "1.0" and "12.3" pass, while "1.0.2" and "v1" fail. A null version is tested as ""
            // and fails.
            if (!Regex.IsMatch(Version ?? "", @"^\d+\.\d+$")) p.Add("version '" + Version + "' must be two-part (major.minor)");
            if (string.IsNullOrWhiteSpace(Description)) p.Add("description missing");
            if (string.IsNullOrWhiteSpace(FbSource)) p.Add("fb.scl missing");
            // Roles must be unique ignoring case, so "Run" and "run" clash. A blank role is
            // reported with the same message each time it occurs.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in Signals)
            {
                if (string.IsNullOrWhiteSpace(s.Role) || !seen.Add(s.Role)) p.Add("signal role '" + s.Role + "' missing or duplicate");
                if (s.Dir != 'I' && s.Dir != 'Q') p.Add("signal '" + s.Role + "': dir must be I or Q");
                if (string.IsNullOrWhiteSpace(s.Param) || string.IsNullOrWhiteSpace(s.TagSuffix)) p.Add("signal '" + s.Role + "': param and tag_suffix are required");
            }
            var members = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Commands and statuses share one case-insensitive name space, so a status may not
            // reuse a command's name.
            foreach (var m in Commands.Concat(Statuses))
                if (string.IsNullOrWhiteSpace(m.Name) || !members.Add(m.Name)) p.Add("HMI member '" + m.Name + "' missing or duplicate");
            var alarmIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in Alarms)
            {
                if (string.IsNullOrWhiteSpace(a.Id) || !alarmIds.Add(a.Id)) p.Add("alarm id '" + a.Id + "' missing or duplicate");
                if (string.IsNullOrWhiteSpace(a.Trigger)) p.Add("alarm '" + a.Id + "': trigger missing");
                if (!Priorities.Contains(a.Priority)) p.Add("alarm '" + a.Id + "': priority '" + a.Priority + "' not one of " + string.Join("/", Priorities));
                if (!Categories.Contains(a.Category)) p.Add("alarm '" + a.Id + "': category '" + a.Category + "' not one of " + string.Join("/", Categories));
                if (a.Text.Count == 0) p.Add("alarm '" + a.Id + "': no text");
                // All three rationalisation fields must be non-blank; one message covers any of
                // them missing.
                if (string.IsNullOrWhiteSpace(a.Cause) || string.IsNullOrWhiteSpace(a.Consequence) || string.IsNullOrWhiteSpace(a.Action))
                    p.Add("alarm '" + a.Id + "': ISA-18.2 rationalisation needs cause, consequence and action");
            }
            return p;
        }

        /// <summary>
        /// Reports counts rather than contents, plus the requires list, for compact listings.
        /// </summary>
        public JObject Summary() => new JObject
        {
            ["id"] = Id, ["version"] = Version, ["title"] = Title, ["kind"] = Kind, ["fb"] = Fb,
            ["category"] = Category, ["description"] = Description, ["origin"] = Origin,
            ["signals"] = Signals.Count, ["alarms"] = Alarms.Count, ["tests"] = Tests.Count,
            ["requires"] = new JArray(Requires)
        };
    }

    /// <summary>Loads the embedded builtin pack (EmbeddedResource under templates/&lt;id&gt;/...)
    /// and scans external overlay folders: %APPDATA%\JalroLin\templates then the
    /// workspace's templates\ folder, each folder one template, overlays replacing by id.
    /// A missing user folder is normal; an unreadable template is skipped and reported.</summary>
    public static class TemplateLibrary
    {
        public const string ResourcePrefix = "JalroLin.templates/";

        /// <summary>Per-user overlay folder. JALROLIN_TEMPLATES_DIR overrides it.</summary>
        public static string DefaultUserDir()
        {
            // A non-empty JALROLIN_TEMPLATES_DIR wins outright; the roaming folder is then not
            // consulted.
            var env = Environment.GetEnvironmentVariable("JALROLIN_TEMPLATES_DIR");
            if (!string.IsNullOrEmpty(env)) return env;
            var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Returns null when there is no roaming folder, and Overlay then skips the user layer.
            return string.IsNullOrEmpty(roaming) ? null : Path.Combine(roaming, "JalroLin", "templates");
        }

        /// <summary>
        /// Gate serialises the one-time build of _builtin. If parsing an embedded manifest throws,
        /// _builtin stays null and the next access retries.
        /// </summary>
        static readonly object Gate = new object();
        static Dictionary<string, EquipmentTemplate> _builtin;

        public static IReadOnlyDictionary<string, EquipmentTemplate> Builtin
        {
            get
            {
                lock (Gate)
                {
                    if (_builtin != null) return _builtin;
                    // group embedded resources by template folder: "<id>/<file>"
                    var byFolder = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
                    var asm = typeof(TemplateLibrary).Assembly;
                    foreach (var name in asm.GetManifestResourceNames())
                    {
                        if (!name.StartsWith(ResourcePrefix, StringComparison.Ordinal)) continue;
                        // Following the example above, rel becomes "pump/fb.scl", folder "pump"
                        // and file key "fb.scl". A deeper path keeps the rest in the key, for
                        // example "sub/x.scl".
                        var rel = name.Substring(ResourcePrefix.Length).Replace('\\', '/');
                        var slash = rel.IndexOf('/');
                        // Skips names with no folder part (no slash) or an empty folder (a leading
                        // slash).
                        if (slash <= 0) continue;
                        using (var s = asm.GetManifestResourceStream(name))
                        using (var r = new StreamReader(s, Encoding.UTF8))
                        {
                            var folder = rel.Substring(0, slash);
                            if (!byFolder.TryGetValue(folder, out var files)) byFolder[folder] = files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            files[rel.Substring(slash + 1)] = r.ReadToEnd();
                        }
                    }
                    var result = new Dictionary<string, EquipmentTemplate>(StringComparer.OrdinalIgnoreCase);
                    foreach (var kv in byFolder)
                    {
                        // Folders without a manifest are dropped. fb.scl and udt.scl may be absent
                        // and are then passed as null. Builtins are never run through Validate.
                        if (!kv.Value.TryGetValue("template.json", out var manifest)) continue;
                        kv.Value.TryGetValue("fb.scl", out var fb); kv.Value.TryGetValue("udt.scl", out var udt);
                        var t = EquipmentTemplate.Parse(JObject.Parse(manifest), Norm(fb), Norm(udt));
                        // Keyed by manifest id, or the folder name when the id is missing. Two
                        // folders declaring the same id leave the last one enumerated, with no
                        // report.
                        result[t.Id ?? kv.Key] = t;
                    }
                    return _builtin = result;
                }
            }
        }

        /// <summary>
        /// Turns CRLF into LF. A lone "\r" is left untouched and null passes through.
        /// </summary>
        static string Norm(string s) => s == null ? null : s.Replace("\r\n", "\n");

        /// <summary>Load the pack: embedded builtins, then the per-user overlay, then (if given) the
        /// workspace overlay. Overlays replace by id and are reported.</summary>
        public static LoadResult Load(string workspaceRoot = null, string userDir = null)
        {
            var r = new LoadResult();
            // The dictionary is new, but the template objects are the cached builtin instances, so
            // mutating one changes it for every later Load.
            foreach (var kv in Builtin) r.Templates[kv.Key] = kv.Value;
            // Only null falls back to the default: an empty string is kept and makes Overlay skip
            // the user layer.
            userDir = userDir ?? DefaultUserDir();
            Overlay(r, userDir, "user");
            if (!string.IsNullOrEmpty(workspaceRoot))
                Overlay(r, Path.Combine(workspaceRoot, "templates"), "workspace");
            return r;
        }

        /// <summary>Read one template folder from disk (folder name wins as id when manifest omits it).</summary>
        public static EquipmentTemplate LoadFolder(string dir, string origin)
        {
            // A missing manifest makes File.ReadAllText throw. Overlay checks for it first and
            // catches anything else.
            var manifest = Path.Combine(dir, "template.json");
            var fb = Path.Combine(dir, "fb.scl");
            var udt = Path.Combine(dir, "udt.scl");
            var t = EquipmentTemplate.Parse(JObject.Parse(File.ReadAllText(manifest)),
                File.Exists(fb) ? Norm(File.ReadAllText(fb)) : null,
                File.Exists(udt) ? Norm(File.ReadAllText(udt)) : null, origin, dir);
            // The folder-name id is assigned after Parse, so Kind and Fb were derived without it.
            if (string.IsNullOrEmpty(t.Id)) t.Id = Path.GetFileName(dir);
            return t;
        }

        static void Overlay(LoadResult res, string root, string origin)
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return;
            // Folders are visited in case-insensitive name order, so when two folders in one root
            // share an id the later name wins. That replacement is also logged in Overrides.
            foreach (var dir in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                if (!File.Exists(Path.Combine(dir, "template.json"))) continue;
                // Any exception while reading or parsing a folder, such as bad JSON or an IO
                // error, becomes a Problems entry, and the scan continues with the next folder.
                try
                {
                    var t = LoadFolder(dir, origin);
                    var problems = t.Validate();
                    // A template that fails validation is dropped whole, and whatever entry
                    // already held its id stays in effect.
                    if (problems.Count > 0) { res.Problems.Add(origin + " template '" + t.Id + "' (" + dir + ") ignored: " + string.Join("; ", problems)); continue; }
                    // Logged whenever the id is already present, whether it came from a builtin,
                    // the user layer or an earlier folder in the same root.
                    if (res.Templates.ContainsKey(t.Id)) res.Overrides.Add(t.Id + ": " + origin + " override from " + dir);
                    res.Templates[t.Id] = t;
                }
                catch (Exception e) { res.Problems.Add(origin + " template at " + dir + " unreadable: " + e.Message); }
            }
        }

        /// <summary>
        /// Templates is keyed by id ignoring case. Problems collects skipped folders with reasons,
        /// and Overrides collects ids replaced by an overlay.
        /// </summary>
        public sealed class LoadResult
        {
            public Dictionary<string, EquipmentTemplate> Templates = new Dictionary<string, EquipmentTemplate>(StringComparer.OrdinalIgnoreCase);
            public List<string> Problems = new List<string>();
            public List<string> Overrides = new List<string>();
        }
    }
}
