/*
 * Turns an equipment JSON document into an EquipmentModel and checks it against a template
 * library, returning errors and warnings instead of throwing. Parse fills defaults for every
 * missing section, and folds both the "equipment" and "comms" arrays into one Instances list, told
 * apart by IsComms. Validate then runs three passes in order: per-instance checks, which also bind
 * each instance to its template through i.T, then cross-instance member references, then PLC tag
 * name and address collisions. The later passes skip any instance left without a template or
 * marked deprecated, so Validate must run before ResolveMember or InstanceDb are used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Generation.Templates;

namespace JalroLin.Core.Generation.Model
{
    /// <summary>
    /// equipment.json: the whole line as ~25 lines a commissioner can read.
    /// Validation reads the template library — so a model that references a
    /// template or IO role the library doesn't have fails BEFORE anything is
    /// written to TIA.
    /// </summary>
    public sealed class EquipmentModel
    {
        /// <summary>
        /// A "schema" value in the JSON must match this exactly; a model with no "schema" key is
        /// accepted.
        /// </summary>
        public const string Schema = "jalrolin.equipment/1";
        public static readonly string[] CpuFamilies = { "S7-1200", "S7-1500" };
        public static readonly string[] HmiKinds = { "none", "unified", "comfort", "basic" };
        /// <summary>
        /// A letter followed by at most 23 letters, digits or underscores, so tags are 1 to 24
        /// characters long.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex TagRx =
            new System.Text.RegularExpressions.Regex(@"^[A-Za-z][A-Za-z0-9_]{0,23}$");
        /// <summary>
        /// These param keys are checked by dedicated rules in Validate, so the generic "is this a
        /// template parameter" check skips them.
        /// </summary>
        private static readonly string[] SpecialParams = { "table", "steps", "requests" };

        /// <summary>
        /// The field defaults here only hold for models built directly; Parse sets the same
        /// defaults itself when keys are missing.
        /// </summary>
        public string Plc = "PLC_1";
        public string CpuFamily = "S7-1500";
        public string TiaVersion = "V19";
        /// <summary>
        /// Parse puts en-US here when "cultures" is absent; an explicitly empty array stays empty
        /// and Validate reports it as an error.
        /// </summary>
        public List<string> Cultures = new List<string>();
        /// <summary>
        /// Parse defaults this to Errors and Warnings; the list is matched case-sensitively in
        /// Validate.
        /// </summary>
        public List<string> AlarmClasses = new List<string>();
        // default priorities 1..4, replaced by "alarms.priorities" when the model gives them
        public Dictionary<string, int> Priorities = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        { ["critical"] = 1, ["high"] = 2, ["medium"] = 3, ["low"] = 4 };
        /// <summary>Alarm standard named in the model ("alarms.standard" or "standard").</summary>
        public string Standard;
        /// <summary>
        /// Areas may be empty, in which case Validate does not check instance areas at all.
        /// </summary>
        public List<ModelArea> Areas = new List<ModelArea>();
        /// <summary>
        /// Holds equipment and comms entries in file order, equipment first.
        /// </summary>
        public List<ModelInstance> Instances = new List<ModelInstance>();
        public string HmiDevice;          // e.g. "HMI_1"; null = the solution's only one
        public string HmiKind = "none";
        public string HmiProfile;
        /// <summary>The model JSON itself.</summary>
        public JObject Json;

        public static EquipmentModel Parse(string json)
        {
            // Throws the usual Json.NET reader exception on malformed text; nothing here catches
            // it.
            return Parse(JObject.Parse(json));
        }

        public static EquipmentModel Parse(JObject j) {
            var m = new EquipmentModel
            {
                Json = j,
                Plc = ReadString(j, "plc", "PLC_1"),
                CpuFamily = ReadString(j, "cpu_family", "S7-1500"),
                TiaVersion = ReadString(j, "tia_version", "V19"),
            };
            // A "cultures" value that is present but not an array is treated as missing, and so
            // falls back to en-US.
            var cultures = j["cultures"] as JArray ?? new JArray("en-US");
            foreach (var c in cultures) m.Cultures.Add((string)c);
            var alarms = j["alarms"] as JObject ?? new JObject();
            var classes = alarms["classes"] as JArray ?? new JArray("Errors", "Warnings");
            foreach (var c in classes) m.AlarmClasses.Add((string)c);
            if (alarms["priorities"] is JObject pr)
            {
                // Given priorities replace the defaults as a whole rather than merging, so a model
                // naming only "high" loses critical, medium and low.
                m.Priorities.Clear();
                foreach (var kv in pr) m.Priorities[kv.Key] = (int)kv.Value;
            }
            // A standard under "alarms" wins over a top-level "standard" key.
            m.Standard = ReadString(alarms, "standard", null) ?? ReadString(j, "standard", null);
            foreach (var a in j["areas"] as JArray ?? new JArray())
            {
                // An area may be written as a bare string, which becomes both id and name, or as
                // an object whose name falls back to its id.
                m.Areas.Add(a.Type != JTokenType.String
                    ? new ModelArea { Id = ReadString(a, "id"), Name = ReadString(a, "name") ?? ReadString(a, "id") }
                    : new ModelArea { Id = (string)a, Name = (string)a });
            }
            // Inst is a local function that appends to m, so the order of these two loops sets the
            // order of Instances.
            foreach (var e in j["equipment"] as JArray ?? new JArray()) Inst(e, false);
            foreach (var e in j["comms"] as JArray ?? new JArray()) Inst(e, true);
            if (j["hmi"] is JObject h)
            {
                m.HmiDevice = ReadString(h, "device");
                m.HmiKind = ReadString(h, "kind", "none");
                m.HmiProfile = ReadString(h, "profile");
            }
            return m;

            // Builds one instance; missing params, alarms and hmi objects become empty objects, so
            // later lookups need no null checks.
            void Inst(JToken e, bool comms)
            {
                var i = new ModelInstance
                {
                    Tag = ReadString(e, "tag"),
                    Template = ReadString(e, "template"),
                    Area = ReadString(e, "area"),
                    Description = ReadString(e, "description"),
                    IsComms = comms,
                    Deprecated = (bool?)e["deprecated"] ?? false,
                    Params = e["params"] as JObject ?? new JObject(),
                    AlarmOverrides = e["alarms"] as JObject ?? new JObject(),
                    Hmi = e["hmi"] as JObject ?? new JObject(),
                    Requests = e["requests"] as JArray,   // null = template defaults
                };
                // Only the io keys from the JSON go into Io; whether those roles exist on the
                // template is checked later in Validate.
                foreach (var kv in e["io"] as JObject ?? new JObject()) i.Io[kv.Key] = (string)kv.Value;
                // interlocks: either a single string or an array of strings
                var il = e["interlocks"];
                // Any other JSON type, such as a number or an object, is silently ignored here.
                if (il is JArray ia) foreach (var x in ia) i.Interlocks.Add((string)x);
                else if (il != null && il.Type == JTokenType.String) i.Interlocks.Add((string)il);
                m.Instances.Add(i);
            }
        }

        /// <summary>
        /// Returns d when the token is null, the key is missing, or the value is JSON null.
        /// Otherwise it casts the value to a string.
        /// </summary>
        internal static string ReadString(JToken o, string k, string d = null)
            => o?[k] != null && o[k].Type != JTokenType.Null ? (string)o[k] : d;

        /// <summary>
        /// A single validation finding; Where is an instance tag, or a section name such as
        /// "model", "areas", "hmi" or "io".
        /// </summary>
        public sealed class Issue {
            public bool IsError;
            public string Where;
            public string Message;
            /// <summary>
            /// "warn " carries a trailing space so it lines up with "ERROR" in printed output.
            /// </summary>
            public override string ToString() => (IsError ? "ERROR" : "warn ") + " " + Where + ": " + Message;
        }
        /// <summary>The area a block lands in — no "area" in the model is one labeled "Main".</summary>
        public ModelArea AreaOf(ModelInstance i) {
            // An undeclared or missing area is not an error here. For example, i.Area "Pack" with
            // no matching entry yields an area with id and name "Pack", and a null area yields
            // "Main".
            return Areas.FirstOrDefault(a => string.Equals(a.Id, i.Area, StringComparison.OrdinalIgnoreCase))
                ?? new ModelArea { Id = i.Area ?? "Main", Name = i.Area ?? "Main" };
        }

        /// <summary>
        /// Matches tags case-insensitively and returns the first hit, so a duplicate tag always
        /// resolves to the earlier instance.
        /// </summary>
        public ModelInstance Find(string tag) => Instances.FirstOrDefault(i =>
            string.Equals(i.Tag, tag, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Collects every issue instead of stopping at the first one. The only side effect is
        /// setting T on each instance whose template is found.
        /// </summary>
        public List<Issue> Validate(IReadOnlyDictionary<string, EquipmentTemplate> templates) {
            var res = new List<Issue>();
            void E(string where, string msg) => res.Add(new Issue { IsError = true, Where = where, Message = msg });
            void W(string where, string msg) => res.Add(new Issue { IsError = false, Where = where, Message = msg });

            // The schema check only applies when the model came from Parse; a model built directly
            // has no Json.
            if (Json?["schema"] != null && (string)Json["schema"] != Schema)
                E("model", $"schema '{Json["schema"]}' is not {Schema}");
            if (!CpuFamilies.Contains(CpuFamily)) E("model", $"cpu_family '{CpuFamily}' must be one of {string.Join(", ", CpuFamilies)}");
            // Accepts V15 through V29. For example, "V14" and "V30" are both errors.
            if (!System.Text.RegularExpressions.Regex.IsMatch(TiaVersion ?? "", @"^V(1[5-9]|2[0-9])$")) E("model", $"tia_version '{TiaVersion}' must look like V19");
            if (Cultures.Count == 0) E("model", "cultures is empty");
            foreach (var c in Cultures) if (!System.Text.RegularExpressions.Regex.IsMatch(c ?? "", @"^[a-z]{2}-[A-Z]{2}$")) E("model", $"culture '{c}' must look like en-US");
            if (!HmiKinds.Contains(HmiKind)) E("hmi", $"kind '{HmiKind}' must be one of {string.Join(", ", HmiKinds)}");
            // An ordinal comparison works here because the accepted versions all have two digits.
            // For example, "V16" sorts before "V17" and triggers the warning.
            if (HmiKind == "unified" && string.CompareOrdinal(TiaVersion, "V17") < 0)
                W("hmi", "WinCC Unified generation is supported from V17");

            var areaSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Blank or duplicate area ids are errors, and ids are compared case-insensitively.
            foreach (var a in Areas) { if (string.IsNullOrWhiteSpace(a.Id) || !areaSet.Add(a.Id)) E("areas", $"area id '{a.Id}' missing or duplicate"); }
            if (Instances.Count == 0) W("model", "no equipment");

            // ---------- per-instance ----------
            var tagSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var i in Instances)
            {
                // Issues for an instance are filed under its tag as written, even when that tag is
                // invalid.
                string where = i.Tag ?? "(no tag)";
                // Only tags that pass the pattern enter tagSet, so an invalid tag is never also
                // reported as a duplicate.
                if (string.IsNullOrWhiteSpace(i.Tag) || !TagRx.IsMatch(i.Tag))
                    E(where, "tag must start with a letter, use letters/digits/_ and be at most 24 characters");
                else if (!tagSet.Add(i.Tag)) E(where, "duplicate tag (tags are unique across equipment and comms)");
                // A null area is looked up as "", so once areas are declared, every instance must
                // name one of them.
                if (Areas.Count > 0 && !areaSet.Contains(i.Area ?? ""))
                    E(where, $"area '{i.Area}' is not declared in areas");

                // Without a template, no further checks are possible, so the rest of the loop body
                // is skipped and T is not set.
                if (string.IsNullOrWhiteSpace(i.Template) || !templates.TryGetValue(i.Template, out var t))
                { E(where, $"unknown template '{i.Template}' (template_list shows the library)"); continue; }
                i.T = t;
                // A mismatch between the list an instance sits in and the template's category is
                // only a warning.
                if (i.IsComms != (t.Category == "comms"))
                    W(where, i.IsComms
                        ? $"template {t.Id} is not a comms template"
                        : $"comms template {t.Id} listed under equipment (it is called from the Comms FC anyway)");
                // A template with an empty CpuFamilies list is treated as supporting both
                // families.
                if (t.CpuFamilies.Count > 0 && !t.CpuFamilies.Contains(CpuFamily))
                    E(where, $"template {t.Id} supports {string.Join("/", t.CpuFamilies)}, model cpu_family is {CpuFamily}");
                // Deprecated instances stop after the template and CPU checks, so their IO, params
                // and alarms go unchecked.
                if (i.Deprecated) continue;

                // IO roles ⊆ template roles; required roles should be wired.
                // TYPE must fit the address.
                foreach (var r in i.Io.Keys)
                    if (!t.Signals.Any(s => s.Role.Equals(r, StringComparison.OrdinalIgnoreCase)))
                        E(where, $"io role '{r}' does not exist on {t.Id} (has: {string.Join(", ", t.Signals.Select(s => s.Role))})");
                // Looks up each signal's role in Io, which is a dictionary keyed by role.
                foreach (var s in t.Signals)
                {
                    // an unwired signal only warns when the template marks it Required
                    if (!i.Io.TryGetValue(s.Role, out var ad) || string.IsNullOrWhiteSpace(ad))
                    {
                        // The extra thermal text is added only for an input whose role is exactly
                        // "thermal".
                        if (s.Required)
                            W(where, s.Dir == 'I'
                                ? $"{s.Role} unwired: {s.Param} keeps its default (FALSE/0) forever" + (s.Role == "thermal" ? " — a PERMANENT thermal fault; wire it or the drive never runs" : "")
                                : $"{s.Role} unwired: {s.Param} drives nothing");
                        continue;
                    }
                    // A null result means the text is not a PLC address; the direction and type
                    // checks below need a parsed address.
                    var a = IoAddress.Parse(ad);
                    if (a == null) { E(where, $"{s.Role}: '{ad}' is not a PLC address"); continue; }
                    // An input signal needs an I-area address and an output signal a Q-area
                    // address; the type check only runs when the direction already fits.
                    if ((s.Dir == 'I' && a.Area != 'I' || s.Dir == 'Q' && a.Area != 'Q'))
                        E(where, $"{s.Role}: '{ad}' must be a %{s.Dir} address");
                    else if (!IoAddress.TypeFits(a, s.Type))
                        E(where, $"{s.Role}: {s.Type} does not fit '{ad}'");
                    // These two limits apply only to S7-1200. For example, byte 2000 gives the
                    // warning alone, while byte 40000 gives both the warning and the error.
                    if (CpuFamily == "S7-1200" && a.Byte > 1023)
                        W(where, $"{s.Role}: {ad} is beyond the S7-1200 process image (1024 bytes)");
                    if (CpuFamily == "S7-1200" && a.Byte > 32767)
                        E(where, $"{s.Role}: {ad} outside the address range");
                }

                // parameters: only template params; table/steps/requests are
                // checked below.
                foreach (var p in i.Params)
                {
                    // Checks key names only; the values are validated by the table, steps and
                    // requests rules below.
                    if (SpecialParams.Contains(p.Key)) continue;
                    if (!t.Parameters.Any(x => x.Name.Equals(p.Key, StringComparison.OrdinalIgnoreCase)))
                        E(where, $"param '{p.Key}' is not a parameter of {t.Id} (has: {string.Join(", ", t.Parameters.Select(x => x.Name))})");
                }
                // A table is also allowed on any template whose FB source mentions LevelTable, not
                // just on tank_level.
                if (i.Params["table"] != null && t.Id != "tank_level")
                    { if (!(t.FbSource ?? "").Contains("LevelTable")) E(where, "param 'table' only applies to tank_level"); }
                if (i.Params["table"] is JArray table)
                {
                    // The row count is checked before the rows themselves, so one table can
                    // produce both a count error and a row error.
                    if (table.Count < 2 || table.Count > 32) E(where, "table needs 2..32 [level, volume] points");
                    double last = double.NegativeInfinity;
                    foreach (var p in table)
                    {
                        // Stops at the first bad row, so at most one row error is reported. For
                        // example, levels 0, 1, 1 fail at the third row.
                        if (!(p is JArray xy) || xy.Count != 2) { E(where, "table rows are [level, volume]"); break; }
                        // Only the level is checked for order; volumes may go in any direction.
                        var level = (double)xy[0];
                        if (level <= last) { E(where, "table levels must be strictly rising"); break; }
                        last = level;
                    }
                }
                // A steps value that is not an array is not checked here.
                if (i.Params["steps"] is JArray steps && steps.Count > 32)
                    E(where, "at most 32 steps");
                // An instance-level "requests" array takes precedence over params.requests.
                var req = i.Requests ?? i.Params["requests"] as JArray;
                if (req != null && req.Count > 4)
                    E(where, "at most 4 request slots");
                // A slot with no "length" passes, because comparing a null int with 32 is false.
                if (req != null) foreach (var r in req) if ((int?)r["length"] > 32) E(where, "a request slot carries at most 32 registers");
                // Interlocks are only allowed when the template declares an interlock input.
                if (i.Interlocks.Count > 0 && t.Interlock == null)
                    E(where, $"template {t.Id} has no interlock input");
                foreach (var o in i.AlarmOverrides)
                {
                    // Override keys must name an existing template alarm; ids are compared
                    // case-insensitively.
                    var al = t.Alarms.FirstOrDefault(x => x.Id.Equals(o.Key, StringComparison.OrdinalIgnoreCase));
                    if (al == null)
                        E(where, $"alarm override '{o.Key}' — {t.Id} has alarms {string.Join(", ", t.Alarms.Select(x => x.Id))}");
                    else
                    {
                        // a override must land on a real priority and class
                        var pri = (string)o.Value?["priority"];
                        // Priority names match case-insensitively through the dictionary's
                        // comparer, whereas class names below must match exactly.
                        if (pri != null && !Priorities.ContainsKey(pri)) E(where, $"alarm {o.Key}: priority '{pri}' not one of {string.Join("/", Priorities.Keys)}");
                        var ac = (string)o.Value?["class"];
                        if (ac != null && !AlarmClasses.Contains(ac)) E(where, $"alarm {o.Key}: class '{ac}' not one of {string.Join("/", AlarmClasses)}");
                    }
                }
                // a template alarm's class must be one of the model's classes
                // unless the override replaces it.
                foreach (var al in t.Alarms)
                    if (!AlarmClasses.Contains(al.Class) && i.AlarmOverrides[al.Id]?["class"] == null)
                        E(where, $"alarm {al.Id}: template class '{al.Class}' is not in the model's alarm classes ({string.Join("/", AlarmClasses)}) — add it or override the class");
                // en-US is never flagged, and a template with no alarms never warns.
                foreach (var c in Cultures)
                    if (t.Alarms.Count > 0 && !t.Alarms.All(x => x.Text.ContainsKey(c)) && !c.Equals("en-US", StringComparison.OrdinalIgnoreCase))
                        W(where, $"{t.Id} has no {c} alarm texts: en-US is used — translate via the alarm overrides");
            }

            // ---------- references ----------
            var refRx = new System.Text.RegularExpressions.Regex(@"(?<![""#\w.])([A-Za-z][A-Za-z0-9_]*)\.([A-Za-z][A-Za-z0-9_]*)\b");
            // The pattern takes Tag.member pairs not preceded by a quote, '#', a word character or
            // a dot. It scans interlocks and string-valued params, so "pmp.available" inside "NOT
            // pmp.available" is checked.
            foreach (var i in Instances.Where(x => x.T != null && !x.Deprecated))
                foreach (var s in i.Interlocks.Concat(i.Params.Properties().Where(p => p.Value.Type == JTokenType.String).Select(p => (string)p.Value)))
                    foreach (System.Text.RegularExpressions.Match m in refRx.Matches(s))
                    {
                        // A first part that names no known instance, or one without a template, is
                        // skipped silently rather than reported.
                        var o = Find(m.Groups[1].Value);
                        if (o == null || o.T == null) continue;
                        // A reference to a deprecated instance is an error whether or not the
                        // member exists.
                        if (o.Deprecated) E(i.Tag, $"'{m.Value}' references deprecated {o.Tag}");
                        else if (ResolveMember(o, m.Groups[2].Value) == null)
                            E(i.Tag, $"'{m.Value}': {o.Tag} ({o.T.Id}) has no status or output '{m.Groups[2].Value}'");
                    }

            // ---------- symbol collisions in / across PLC tag tables ----------
            var rows = new List<IoRow>();
            // Only roles that are wired and parse as addresses become tag-table rows for the
            // collision check.
            foreach (var inst in Instances.Where(x => x.T != null && !x.Deprecated))
                foreach (var s in inst.T.Signals)
                {
                    if (!inst.Io.TryGetValue(s.Role, out var ad) || IoAddress.Parse(ad) == null) continue;
                    // Line is a 1-based position in rows, so each validator finding can be mapped
                    // back to its instance through Comment. The row name has the form
                    // {Dir}_{Tag}_{TagSuffix}.
                    rows.Add(new IoRow { Name = $"{s.Dir}_{inst.Tag}_{s.TagSuffix}", Address = ad, DataType = s.Type,
                        Line = rows.Count + 1, Comment = inst.Tag });
                }
            // Errors are kept as errors, and warnings that mention "odd byte" are dropped.
            foreach (var c in IoListValidator.Validate(rows))
            {
                // A finding whose line matches no row is filed under "io".
                var r = rows.FirstOrDefault(x => x.Line == c.Line);
                if (c.IsError) E(r?.Comment ?? "io", c.Message);
                else if (!c.Message.Contains("odd byte")) W(r?.Comment ?? "io", c.Message);
            }
            return res;
        }

        /// <summary>What a member reference (e.g. "pmp.available") resolves to: a
        /// template status, or a VAR_OUTPUT / VAR declared in the FB source.</summary>
        public static string ResolveMember(ModelInstance i, string member)
        {
            // Needs T from Validate; without a template nothing resolves.
            if (i?.T == null) return null;
            // A template status wins and returns its Param, not the name that was asked for.
            var s = i.T.Statuses.FirstOrDefault(x => x.Name.Equals(member, StringComparison.OrdinalIgnoreCase));
            if (s != null) return s.Param;
            // Otherwise only VAR_OUTPUT or VAR declarations in the FB source count, and the name
            // comes back with the casing it was declared with.
            var d = SclSelfCheck.Declarations(i.T.FbSource ?? "").FirstOrDefault(x =>
                x.Name.Equals(member, StringComparison.OrdinalIgnoreCase) && (x.Section == "VAR_OUTPUT" || x.Section == "VAR"));
            return d?.Name;
        }

        /// <summary>DB naming convention: IDB_{family}_{Tag}.</summary>
        public static string InstanceDb(ModelInstance i) => "IDB_" + i.T.Kind + "_" + i.Tag;
    }
}
