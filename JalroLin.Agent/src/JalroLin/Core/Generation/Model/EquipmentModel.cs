/*
 * Turns a JSON plant description into typed settings, areas and instances, filling defaults for
 * missing keys, and then checks it against a template library. Parse reads the top-level settings,
 * then areas, then equipment and comms entries into one Instances list. Validate checks each
 * instance and binds its template into the instance's T field. The later cross-reference pass, the
 * IO-overlap pass, ResolveMember and InstanceDb all rely on that field. Validate therefore has to
 * run before any of them.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Generation.Templates;

namespace JalroLin.Core.Generation.Model;

/// <summary>
/// The declarative plant model: a typed view over equipment.json. Parsed from the
/// JObject (which stays available in <see cref="Json"/>).
/// </summary>
public sealed class EquipmentModel
{
    /// <summary>
    /// Validate compares against this only when the model has a "schema" key, so a model without
    /// one passes.
    /// </summary>
    public const string Schema = "jalrolin.equipment/1";

    /// <summary>
    /// These initializers cover models built directly; Parse passes the same defaults to
    /// ReadString, so a missing key gives the same value.
    /// </summary>
    public string Plc = "PLC_1";
    public string CpuFamily = "S7-1500";
    public string TiaVersion = "V19";
    /// <summary>
    /// Starts empty; Parse puts "en-US" here when the JSON has no cultures array.
    /// </summary>
    public List<string> Cultures = [];

    /// <summary>
    /// Parse takes alarms.standard first and falls back to a top-level "standard".
    /// </summary>
    public string? Standard;
    /// <summary>
    /// Parse fills this with Errors and Warnings when alarms.classes is absent.
    /// </summary>
    public List<string> AlarmClasses = [];
    /// <summary>Highest first: critical, high, medium, low.</summary>
    public Dictionary<string, int> Priorities = new(StringComparer.OrdinalIgnoreCase)
        { ["critical"] = 1, ["high"] = 2, ["medium"] = 3, ["low"] = 4 };

    /// <summary>
    /// Stays null unless an hmi object supplies it, just like HmiProfile; HmiKind stays "none" in
    /// that case.
    /// </summary>
    public string? HmiDevice;
    public string HmiKind = "none";
    public string? HmiProfile;

    public List<ModelArea> Areas = [];
    public List<ModelInstance> Instances = [];

    /// <summary>The model as written.</summary>
    public JObject? Json;

    /// <summary>
    /// Validate checks CpuFamily and HmiKind against these two arrays with exact, case-sensitive
    /// matching.
    /// </summary>
    public static readonly string[] CpuFamilies = ["S7-1200", "S7-1500"];
    public static readonly string[] HmiKinds = ["none", "unified", "comfort", "basic"];
    /// <summary>
    /// A letter plus up to 23 more characters, 24 in all: "Pump_01" passes, while "1Pump" and a
    /// 25-character tag fail.
    /// </summary>
    static readonly Regex TagRx = new(@"^[A-Za-z][A-Za-z0-9_]{0,23}$");
    /// <summary>
    /// Validate checks these keys on their own, so they are exempt from the "not a parameter of the
    /// template" error.
    /// </summary>
    static readonly string[] SpecialParams = ["table", "steps", "requests"];

    // Tag rules: ASCII identifier; digits allowed if not the first character.

    public static EquipmentModel Parse(string json) => Parse(JObject.Parse(json));

    public static EquipmentModel Parse(JObject j)
    {
        var m = new EquipmentModel
        {
            Json = j,
            Plc = ReadString(j, "plc", "PLC_1")!,
            CpuFamily = ReadString(j, "cpu_family", "S7-1500")!,
            TiaVersion = ReadString(j, "tia_version", "V19")!,
        };
        // A missing or non-array "cultures" value falls back to en-US instead of failing.
        var cultures = j["cultures"] as JArray ?? new JArray("en-US");
        foreach (var c in cultures)
            m.Cultures.Add((string)c!);
        var al = j["alarms"] as JObject ?? new JObject();
        var cls = al["classes"] as JArray ?? new JArray("Errors", "Warnings");
        foreach (var c in cls)
            m.AlarmClasses.Add((string)c!);
        // A priorities object replaces the defaults rather than merging with them, so {"high":1}
        // leaves only "high". Clear keeps the case-insensitive comparer.
        if (al["priorities"] is JObject pr)
        {
            m.Priorities.Clear();
            foreach (var p in pr)
                m.Priorities[p.Key] = (int)p.Value!;
        }
        m.Standard = ReadString(al, "standard", null) ?? ReadString(j, "standard", null);

        // An area may be a plain string, which becomes both Id and Name, or an object whose
        // missing name falls back to its id.
        foreach (var a in j["areas"] as JArray ?? [])
        {
            m.Areas.Add(a.Type != JTokenType.String
                ? new ModelArea { Id = ReadString(a, "id", null), Name = ReadString(a, "name", null) ?? ReadString(a, "id", null) }
                : new ModelArea { Id = (string?)a, Name = (string?)a });
        }
        // Equipment and comms land in the same list, told apart only by IsComms, so tags share one
        // namespace.
        foreach (var e in j["equipment"] as JArray ?? [])
            AddInstance(e, false, m);
        foreach (var c in j["comms"] as JArray ?? [])
            AddInstance(c, true, m);

        if (j["hmi"] is JObject h)
        {
            m.HmiDevice = ReadString(h, "device");
            m.HmiKind = ReadString(h, "kind", "none")!;
            m.HmiProfile = ReadString(h, "profile");
        }
        return m;
    }

    /// <summary>
    /// Returns the default when the token is null, the key is missing or the value is JSON null.
    /// </summary>
    internal static string? ReadString(JToken? o, string k, string? d = null) =>
        o?[k] != null && o[k]!.Type != JTokenType.Null ? (string?)o[k] : d;

    static void AddInstance(JToken e, bool comms, EquipmentModel m)
    {
        var i = new ModelInstance
        {
            Tag = ReadString(e, "tag"),
            Template = ReadString(e, "template"),
            Area = ReadString(e, "area"),
            Description = ReadString(e, "description"),
            IsComms = comms,
            Deprecated = (bool?)e["deprecated"] == true,
            Params = e["params"] as JObject ?? [],
            AlarmOverrides = e["alarms"] as JObject ?? [],
            Hmi = e["hmi"] as JObject ?? [],
            Requests = e["requests"] as JArray,
        };
        // A null or blank address is kept and later treated as unwired.
        foreach (var io in e["io"] as JObject ?? [])
            i.Io[io.Key] = (string?)io.Value;
        // Interlocks may be an array or a single string; any other type is ignored.
        var il = e["interlocks"];
        if (il is JArray ia)
            foreach (var x in ia)
            i.Interlocks.Add((string)x!);
        else if (il != null && il.Type == JTokenType.String)
            i.Interlocks.Add((string)il!);
        m.Instances.Add(i);
    }

    /// <summary>
    /// For an unknown area this returns a fresh area named after the instance's area, or "Main"
    /// when it has none, without adding it to Areas.
    /// </summary>
    public ModelArea AreaOf(ModelInstance i) =>
        Areas.FirstOrDefault(a => string.Equals(a.Id, i.Area, StringComparison.OrdinalIgnoreCase))
        ?? new ModelArea { Id = i.Area ?? "Main", Name = i.Area ?? "Main" };

    /// <summary>Equipment and comms instances by tag (case-insensitive); null if unknown.</summary>
    public ModelInstance? Find(string tag) =>
        Instances.FirstOrDefault(i => string.Equals(i.Tag, tag, StringComparison.OrdinalIgnoreCase));

    // --- static validation ---

    public sealed class Issue
    {
        public bool IsError;
        public string Where;
        public string Message;
        /// <summary>
        /// "warn " is padded to the width of "ERROR", so the messages line up.
        /// </summary>
        public override string ToString() => $"{(IsError ? "ERROR" : "warn ")} {Where}: {Message}";
    }

    public List<Issue> Validate(IReadOnlyDictionary<string, EquipmentTemplate> templates)
    {
        var res = new List<Issue>();
        // Both helpers append to res, so issues come out in the order the checks run.
        void E(string where, string msg) => res.Add(new Issue { IsError = true, Where = where, Message = msg });
        void W(string where, string msg) => res.Add(new Issue { IsError = false, Where = where, Message = msg });

        if (Json?["schema"] != null && (string)Json["schema"]! != Schema)
            E("model", $"schema '{Json["schema"]}' is not {Schema}");
        if (!CpuFamilies.Contains(CpuFamily))
            E("model", $"cpu_family '{CpuFamily}' must be one of {string.Join(", ", CpuFamilies)}");
        // Accepts V15 through V29: "V19" passes, while "V14", "V30" and "v19" fail.
        if (!Regex.IsMatch(TiaVersion ?? "", @"^V(1[5-9]|2[0-9])$"))
            E("model", $"tia_version '{TiaVersion}' must look like V19");
        if (Cultures.Count == 0) E("model", "cultures is empty");
        // Needs lowercase language and uppercase region, so "EN-us" fails.
        foreach (var c in Cultures)
            if (!Regex.IsMatch(c ?? "", @"^[a-z]{2}-[A-Z]{2}$")) E("model", $"culture '{c}' must look like en-US");
        if (!HmiKinds.Contains(HmiKind))
            E("hmi", $"kind '{HmiKind}' must be one of {string.Join(", ", HmiKinds)}");
        // Ordinal string comparison works for the two-digit versions the regex accepts, for
        // example "V16" sorts before "V17".
        if (HmiKind == "unified" && string.CompareOrdinal(TiaVersion, "V17") < 0)
            W("hmi", "WinCC Unified generation is supported from V17");

        // areaIds is reused below to check each instance's area, and each repeated id adds another
        // error.
        var areaIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in Areas)
            if (string.IsNullOrWhiteSpace(a.Id) || !areaIds.Add(a.Id))
                E("areas", $"area id '{a.Id}' missing or duplicate");
        // An empty model only warns.
        if (Instances.Count == 0) W("model", "no equipment");

        var tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var i in Instances)
        {
            var where = i.Tag ?? "(no tag)";
            // The duplicate check runs only on well-formed tags, and the first occurrence is the
            // one kept.
            if (string.IsNullOrWhiteSpace(i.Tag) || !TagRx.IsMatch(i.Tag))
                E(where, "tag must start with a letter, use letters/digits/_ and be at most 24 characters");
            else if (!tags.Add(i.Tag))
                E(where, "duplicate tag (tags are unique across equipment and comms)");
            // Once any areas are declared, an instance with no area fails too, because "" is never
            // in the set.
            if (Areas.Count > 0 && !areaIds.Contains(i.Area ?? ""))
                E(where, $"area '{i.Area}' is not declared in areas");

            // An unknown template stops this instance's checks and leaves T null, so the later
            // passes skip it.
            if (string.IsNullOrWhiteSpace(i.Template) || !templates.TryGetValue(i.Template, out var tpl))
            {
                E(where, $"unknown template '{i.Template}' (template_list shows the library)");
                continue;
            }
            // This assignment is what ResolveMember, InstanceDb and the passes below depend on.
            i.T = tpl;
            if (i.IsComms != (tpl.Category == "comms"))
                W(where, i.IsComms
                    ? $"template {tpl.Id} is not a comms template"
                    : $"comms template {tpl.Id} listed under equipment (it is called from the Comms FC anyway)");
            // A template that lists no CPU families accepts any family.
            if (tpl.CpuFamilies.Count > 0 && !tpl.CpuFamilies.Contains(CpuFamily))
                E(where, $"template {tpl.Id} supports {string.Join("/", tpl.CpuFamilies)}, model cpu_family is {CpuFamily}");
            // Deprecated instances still get the template and CPU checks, but nothing after this
            // point.
            if (i.Deprecated) continue;

            // IO roles must exist on the template, and be the right direction.
            foreach (var role in i.Io.Keys)
                if (!tpl.Signals.Any(s => s.Role.Equals(role, StringComparison.OrdinalIgnoreCase)))
                    E(where, $"io role '{role}' does not exist on {tpl.Id} (has: {string.Join(", ", tpl.Signals.Select(s => s.Role))})");

            foreach (var s in tpl.Signals)
            {
                // A null or blank address counts as unwired, and only required signals warn about
                // it.
                if (!i.Io.TryGetValue(s.Role, out var addr) || string.IsNullOrWhiteSpace(addr))
                {
                    if (s.Required)
                        W(where, s.Dir == 'I'
                            ? $"{s.Role} unwired: {s.Param} keeps its default (FALSE/0) forever"
                              + (s.Role == "thermal" ? " — a PERMANENT thermal fault; wire it or the drive never runs" : "")
                            : $"{s.Role} unwired: {s.Param} drives nothing");
                    continue;
                }
                // IoAddress.Parse returns null for text that is not an address, and that signal's
                // checks stop there.
                var a = IoAddress.Parse(addr);
                if (a == null)
                {
                    E(where, $"{s.Role}: '{addr}' is not a PLC address");
                    continue;
                }
                // The type check runs only when the direction is right, so one bad address gives
                // one error.
                if ((s.Dir == 'I' && a.Area != 'I') || (s.Dir == 'Q' && a.Area != 'Q'))
                    E(where, $"{s.Role}: '{addr}' must be a %{s.Dir} address");
                else if (!IoAddress.TypeFits(a, s.Type))
                    E(where, $"{s.Role}: {s.Type} does not fit '{addr}'");
                // On S7-1200, byte 2000 only warns, while byte 40000 both warns here and errors
                // below.
                if (CpuFamily == "S7-1200" && a.Byte > 1023)
                    W(where, $"{s.Role}: {addr} is beyond the S7-1200 process image (1024 bytes)");
                if (CpuFamily == "S7-1200" && a.Byte > 32767)
                    E(where, $"{s.Role}: {addr} outside the address range");
            }
            foreach (var p in i.Params)
                if (!SpecialParams.Contains(p.Key)
                    && !tpl.Parameters.Any(x => x.Name.Equals(p.Key, StringComparison.OrdinalIgnoreCase)))
                    E(where, $"param '{p.Key}' is not a parameter of {tpl.Id} (has: {string.Join(", ", tpl.Parameters.Select(x => x.Name))})");
            // 'table' is allowed for tank_level or for any template whose FB source mentions
            // LevelTable.
            if (i.Params["table"] != null && tpl.Id != "tank_level" && !(tpl.FbSource ?? "").Contains("LevelTable"))
                E(where, "param 'table' only applies to tank_level");
            if (i.Params["table"] is JArray tbl)
            {
                // A bad row count does not stop the row checks that follow.
                if (tbl.Count < 2 || tbl.Count > 32)
                    E(where, "table needs 2..32 [level, volume] points");
                // Starting at negative infinity accepts any first level. Rows [0,0],[1,5],[1,7]
                // fail at the third row, and each loop stops at its first bad row.
                var prev = double.NegativeInfinity;
                foreach (var p in tbl)
                {
                    if (p is not JArray { Count: 2 })
                    {
                        E(where, "table rows are [level, volume]");
                        break;
                    }
                    var l = (double)p[0]!;
                    if (l <= prev)
                    {
                        E(where, "table levels must be strictly rising");
                        break;
                    }
                    prev = l;
                }
            }
            if (i.Params["steps"] is JArray st && st.Count > 32)
                E(where, "at most 32 steps");
            // A top-level "requests" array wins over params.requests when both exist.
            if ((i.Requests ?? i.Params["requests"]) is JArray rq)
            {
                if (rq.Count > 4) E(where, "at most 4 request slots");
                foreach (var r in rq)
                    if ((int?)r["length"] > 32) E(where, "a request slot carries at most 32 registers");
            }
            if (i.Interlocks.Count > 0 && tpl.Interlock == null)
                E(where, $"template {tpl.Id} has no interlock input");
            foreach (var ao in i.AlarmOverrides)
            {
                var tpa = tpl.Alarms.FirstOrDefault(x => x.Id.Equals(ao.Key, StringComparison.OrdinalIgnoreCase));
                if (tpa == null)
                    E(where, $"alarm override '{ao.Key}' — {tpl.Id} has alarms {string.Join(", ", tpl.Alarms.Select(x => x.Id))}");
                else
                {
                    var prio = (string?)ao.Value?["priority"];
                    // Priority names match case-insensitively through the dictionary comparer, but
                    // class names must match exactly.
                    if (prio != null && !Priorities.ContainsKey(prio))
                        E(where, $"alarm {ao.Key}: priority '{prio}' not one of {string.Join("/", Priorities.Keys)}");
                    var cls = (string?)ao.Value?["class"];
                    if (cls != null && !AlarmClasses.Contains(cls))
                        E(where, $"alarm {ao.Key}: class '{cls}' not one of {string.Join("/", AlarmClasses)}");
                }
            }
            // A template alarm whose default class is undeclared fails unless this instance
            // overrides its class.
            foreach (var a in tpl.Alarms)
            {
                // Every class that ships as a template default must be declared in the
                // model, unless the instance overrides it.
                if (!AlarmClasses.Contains(a.Class)
                    && (string?)i.AlarmOverrides[a.Id]?["class"] == null)
                    E(where, $"alarm {a.Id}: template class '{a.Class}' is not in the model's alarm classes ({string.Join("/", AlarmClasses)}) — add it or override the class");
            }
            // Every declared culture should have texts on every alarm this instance keeps.
            foreach (var c in Cultures)
                if (tpl.Alarms.Count > 0 && !tpl.Alarms.All(a => a.Text.ContainsKey(c))
                    && !c.Equals("en-US", StringComparison.OrdinalIgnoreCase))
                    W(where, $"{tpl.Id} has no {c} alarm texts: en-US is used — translate via the alarm overrides");
        }

        // Cross-references: "TAG.Member" in interlocks and string-valued params must name a
        // real instance and one of its status/output members.
        var xref = new Regex(@"(?<![""#\w.])([A-Za-z][A-Za-z0-9_]*)\.([A-Za-z][A-Za-z0-9_]*)\b");
        // The lookbehind in xref skips names right after a quote, '#', a word character or a dot.
        // Only instances bound in the loop above and not deprecated are scanned.
        foreach (var i in Instances.Where(x => x.T != null && !x.Deprecated))
        {
            var strings = i.Interlocks.Concat(i.Params.Properties()
                .Where(p => p.Value.Type == JTokenType.String)
                .Select(p => (string?)p.Value));
            foreach (var s in strings)
                foreach (Match m in xref.Matches(s ?? ""))
                {
                    // Find ignores case; a name that is unknown or has no bound template is not an
                    // error.
                    var other = Find(m.Groups[1].Value);
                    if (other?.T == null) continue;
                    // An identifier that is not a tag is skipped.
                    if (other.Deprecated) E(i.Tag, $"'{m.Value}' references deprecated {other.Tag}");
                    else if (ResolveMember(other, m.Groups[2].Value) == null)
                        E(i.Tag, $"'{m.Value}': {other.Tag} ({other.T.Id}) has no status or output '{m.Groups[2].Value}'");
                }
        }

        // One driver per output, or two blocks race for the same image bit.
        var io = new List<IoRow>();
        // Rows are numbered from 1 in insertion order, and Comment holds the tag, so validator
        // issues can be mapped back to an instance.
        foreach (var i in Instances.Where(x => x.T != null && !x.Deprecated))
            foreach (var s in i.T!.Signals)
                if (i.Io.TryGetValue(s.Role, out var addr) && IoAddress.Parse(addr) != null)
                    io.Add(new IoRow { Name = $"{s.Dir}_{i.Tag}_{s.TagSuffix}", Address = addr, DataType = s.Type,
                        Line = io.Count + 1, Comment = i.Tag });
        // Errors are always reported, while warnings mentioning "odd byte" are dropped.
        foreach (var issue in IoListValidator.Validate(io))
        {
            var row = io.FirstOrDefault(x => x.Line == issue.Line);
            if (issue.IsError) E(row?.Comment ?? "io", issue.Message);
            else if (!issue.Message.Contains("odd byte")) W(row?.Comment ?? "io", issue.Message);
        }
        return res;
    }

    /// <summary>
    /// Statuses are searched first and return their Param. After that, FB outputs or statics return
    /// the declared name, and anything else gives null. For example, "running" against a status
    /// named Running returns that status's Param.
    /// </summary>
    public static string? ResolveMember(ModelInstance i, string member)
    {
        if (i?.T == null) return null;
        var status = i.T.Statuses.FirstOrDefault(s => s.Name.Equals(member, StringComparison.OrdinalIgnoreCase));
        if (status != null) return status.Param;
        // Otherwise an output or static member declared in the FB source.
        var out_ = SclSelfCheck.Declarations(i.T.FbSource ?? "")
            .FirstOrDefault(d => d.Name.Equals(member, StringComparison.OrdinalIgnoreCase)
                                 && (d.Section == "VAR_OUTPUT" || d.Section == "VAR"));
        return out_?.Name;
    }

    /// <summary>
    /// Needs T bound by Validate. A Kind of "Motor" and tag "P101" give "IDB_Motor_P101".
    /// </summary>
    public static string InstanceDb(ModelInstance i) => $"IDB_{i.T!.Kind}_{i.Tag}";
}
