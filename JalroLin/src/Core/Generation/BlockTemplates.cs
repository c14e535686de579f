/*
 * Turns equipment instances into SCL sources and a tag table. Generate first checks each instance
 * against the builtin templates: kind, tag syntax, uniqueness and IO role names. It then writes
 * one FB per kind in use and maps each wired signal to a Bool tag after checking its address.
 * IoListValidator runs over those tags, and Generate finally emits DB_Equipment, one instance DB
 * per instance, and FC_Equipment, whose calls bind commands to DB members and signals to the
 * generated tags. File names carry the prefixes 10, 20, 30 and 40, so sorting by name lists FBs,
 * then DB_Equipment, instance DBs and the FC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using JalroLin.Core.Generation.Templates;

namespace JalroLin.Core.Generation
{
    /// <summary>
    /// Equipment blocks from templates: command members in DB_Equipment, one FB source
    /// per equipment kind, one instance DB per equipment and FC_Equipment calling them.
    /// Every wired template signal becomes a Bool tag; a bad address is an error,
    /// an unwired signal is a warning.
    /// </summary>
    public static class BlockTemplates
    {
        /// <summary>
        /// Looks up each id case-insensitively. An id missing from the library is skipped without a
        /// message.
        /// </summary>
        static Dictionary<string, Template> FromLibrary(params string[] ids)
        {
            var d = new Dictionary<string, Template>(StringComparer.OrdinalIgnoreCase);
            foreach (var id in ids)
                if (TemplateLibrary.Builtin.TryGetValue(id, out var et)) d[id] = FromTemplate(et);
            return d;
        }

        /// <summary>Adapts a catalogue entry to the block generator's shape.</summary>
        public static Template FromTemplate(EquipmentTemplate et)
        {
            // Body, Statics, ExtraInputs and Outputs are not set here. When the entry's FbSource
            // is empty, the generated FB therefore has only the command and signal declarations
            // and an empty body.
            var t = new Template
            {
                Kind = et.Kind,
                Description = et.Description,
                Commands = et.Commands.Select(c => c.Name).ToArray(),
                FbText = et.FbSource,
            };
            foreach (var s in et.Signals)
                t.Signals.Add(new Signal { Role = s.Role, Dir = s.Dir, Param = s.Param,
                                           TagSuffix = s.TagSuffix, Comment = s.Comment });
            return t;
        }

        // The builtin set is derived from the template library, not a second
        // hand-written table.
        public static readonly Dictionary<string, Template> Builtin =
            FromLibrary("pump", "valve", "motor");

        /// <summary>
        /// Dir is 'I' or 'Q', as checked in Generate. Param is the FB parameter name, and TagSuffix
        /// is the last part of the generated tag name.
        /// </summary>
        public sealed class Signal
        {
            public string Role, Param, TagSuffix, Comment;
            public char Dir;
        }

        public sealed class Template
        {
            public string Kind, Description;
            public string[] Commands;               // member names in DB struct order
            public List<Signal> Signals = new List<Signal>();
            public string? Body, Statics, ExtraInputs, Outputs;   // inserted into the generated FB source

            /// <summary>
            /// Hand-written FB source (SCL), used verbatim instead of the generated one.
            /// </summary>
            public string? FbText;
        }

        /// <summary>
        /// Io maps role names, compared case-insensitively, to address strings.
        /// </summary>
        public sealed class Instance
        {
            public string Kind, Tag, Description;
            public Dictionary<string, string> Io = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Files is keyed by relative file name. Problems holds errors, and Warnings holds signals
        /// without an address.
        /// </summary>
        public sealed class Result
        {
            public Dictionary<string, string> Files = new Dictionary<string, string>();
            public List<IoRow> Tags = new List<IoRow>();
            public List<string> Problems = new List<string>(), Warnings = new List<string>();
            public List<string> Blocks = new List<string>();   // generated block names
        }

        /// <summary>
        /// A letter followed by at most 40 letters, digits or underscores, so a tag is at most 41
        /// characters.
        /// </summary>
        static readonly Regex TagRx = new Regex(@"^[A-Za-z][A-Za-z0-9_]{0,40}$");

        public static Result Generate(IList<Instance> instances, string tagTable = "Equipment IO", string version = "V21")
        {
            var r = new Result();
            // The set compares case-insensitively, so "P1" and "p1" count as duplicates.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var valid = new List<(Instance inst, Template t)>();

            foreach (var i in instances)
            {
                // A null Kind is looked up as "", which never matches. Each of these three checks
                // ends with continue, so an instance gets at most one of them.
                if (!Builtin.TryGetValue(i.Kind ?? "", out var t)) { r.Problems.Add($"'{i.Tag}': unknown template '{i.Kind}' (pump, valve, motor)"); continue; }
                if (string.IsNullOrWhiteSpace(i.Tag) || !TagRx.IsMatch(i.Tag)) { r.Problems.Add($"'{i.Tag}': equipment tag must start with a letter and use only letters, digits, _"); continue; }
                if (!seen.Add(i.Tag)) { r.Problems.Add($"'{i.Tag}': duplicate equipment tag"); continue; }
                // Unknown roles are reported, but the instance still goes into valid and still
                // gets its blocks.
                foreach (var role in i.Io.Keys)
                    if (!t.Signals.Any(s => s.Role.Equals(role, StringComparison.OrdinalIgnoreCase)))
                        r.Problems.Add($"'{i.Tag}': io role '{role}' does not exist on {t.Kind} (has: {string.Join(", ", t.Signals.Select(s => s.Role))})");
                valid.Add((i, t));
            }

            // FBs: one per kind used
            foreach (var t in valid.Select(v => v.t).Distinct())
                { r.Files[$"10_FB_{t.Kind}.scl"] = FbSource(t); r.Blocks.Add($"FB_{t.Kind}"); }

            // instance IO -> tags (validated against the kind's signal directions)
            foreach (var (i, t) in valid)
                foreach (var s in t.Signals)
                {
                    // A missing role and a blank address are treated alike: a warning and no tag.
                    if (!i.Io.TryGetValue(s.Role, out var addr) || string.IsNullOrWhiteSpace(addr))
                    {
                        r.Warnings.Add(s.Dir == 'I'
                            ? $"'{i.Tag}.{s.Role}' has no address: {s.Param} stays FALSE forever" +
                              (s.Role == "thermal" ? " — that is a PERMANENT thermal fault; wire it or the equipment never runs" : "")
                            : $"'{i.Tag}.{s.Role}' has no address: {s.Param} drives nothing");
                        continue;
                    }
                    // The address is rejected when Parse returns null, when its size is not a bit,
                    // or when its area differs from the signal direction. Example: a Q bit address
                    // given for an 'I' signal is a problem, not a tag.
                    var ia = IoAddress.Parse(addr);
                    if (ia == null || ia.Size != 'X' || (s.Dir == 'I' && ia.Area != 'I') || (s.Dir == 'Q' && ia.Area != 'Q'))
                    { r.Problems.Add($"'{i.Tag}.{s.Role}': '{addr}' must be a %{s.Dir} bit address"); continue; }
                    // The name is Dir_Tag_Suffix; Dir 'I', tag "P1" and suffix "Fb" give
                    // "I_P1_Fb". Line numbers start at 1 in creation order.
                    r.Tags.Add(new IoRow
                    {
                        Name = $"{s.Dir}_{i.Tag}_{s.TagSuffix}", Address = ia.ToString(), DataType = "Bool",
                        Comment = (i.Tag + " " + s.Comment).Trim(),
                        Table = tagTable, Line = r.Tags.Count + 1,
                    });
                }
            // Validator errors on the generated tags become problems
            foreach (var issue in IoListValidator.Validate(r.Tags).Where(x => x.IsError)) r.Problems.Add(issue.Message);

            // DB_Equipment
            var db = new StringBuilder();
            db.AppendLine("DATA_BLOCK \"DB_Equipment\"");
            db.AppendLine("{ S7_Optimized_Access := 'TRUE' }");
            db.AppendLine("VERSION : 1.0");
            db.AppendLine("NON_RETAIN");
            db.AppendLine("   VAR");
            // Each valid instance becomes a Struct whose Bool members are the template's commands,
            // in Commands order.
            foreach (var (i, t) in valid)
            {
                db.AppendLine($"      {i.Tag} : Struct   // {Esc(i.Description ?? t.Kind)}");
                foreach (var cmd in t.Commands) db.AppendLine($"         {cmd} : Bool;");
                db.AppendLine("      END_STRUCT;");
            }
            db.AppendLine("   END_VAR");
            db.AppendLine("BEGIN");
            db.AppendLine("END_DATA_BLOCK");
            // The DB file is stored only when at least one instance is valid.
            if (valid.Count > 0) { r.Files["20_DB_Equipment.scl"] = db.ToString(); r.Blocks.Add("DB_Equipment"); }

            // FC_Equipment
            var fc = new StringBuilder();
            fc.AppendLine("FUNCTION \"FC_Equipment\" : Void");
            fc.AppendLine("{ S7_Optimized_Access := 'TRUE' }");
            fc.AppendLine("VERSION : 1.0");
            fc.AppendLine("//Generated by JalroLin from equipment templates. Regenerate instead of editing.");
            fc.AppendLine("BEGIN");
            foreach (var (i, t) in valid)
            {
                // Example: kind "pump" and tag "P1" give the instance DB "IDB_pump_P1" in file
                // "30_IDB_pump_P1.scl". Its source names the FB it instantiates.
                var inst = "IDB_" + t.Kind + "_" + i.Tag;
                r.Files["30_" + inst + ".scl"] = $"DATA_BLOCK \"{inst}\"\n{{ S7_Optimized_Access := 'TRUE' }}\nVERSION : 1.0\nNON_RETAIN\n\"FB_{t.Kind}\"\n\nBEGIN\nEND_DATA_BLOCK\n";
                r.Blocks.Add(inst);

                var call = new List<string>();
                // Each command input is bound to the DB_Equipment member of the same name under
                // the instance's struct.
                foreach (var cmd in t.Commands) call.Add(CmdParam(cmd) + $" := \"DB_Equipment\".{i.Tag}.{cmd}");
                foreach (var s in t.Signals)
                {
                    // Signals that got no tag, because they were unwired or had a bad address, are
                    // left out of the call. The name test rebuilds the tag name used above. Inputs
                    // bind with := and outputs with =>.
                    if (!r.Tags.Any(x => x.Name == $"{s.Dir}_{i.Tag}_{s.TagSuffix}")) continue;
                    call.Add(s.Dir == 'I'
                        ? $"{s.Param} := \"I_{i.Tag}_{s.TagSuffix}\""
                        : $"{s.Param} => \"Q_{i.Tag}_{s.TagSuffix}\"");
                }
                fc.AppendLine($"    // {i.Tag}: {Esc(i.Description ?? t.Description)}");
                // Parameters are joined with a comma and a newline, giving one parameter per line.
                fc.AppendLine($"    \"{inst}\"(" + string.Join(",\n        ", call) + ");");
                fc.AppendLine();
            }
            fc.AppendLine("END_FUNCTION");
            if (valid.Count > 0) { r.Files["40_FC_Equipment.scl"] = fc.ToString(); r.Blocks.Add("FC_Equipment"); }
            // The tag table file is written only when at least one tag was generated. version
            // becomes its engineering version.
            if (r.Tags.Count > 0) r.Files["TagTables/" + tagTable + ".xml"] = SimaticMlWriter.PlcTagTable(tagTable, r.Tags, version);
            return r;
        }

        /// <summary>
        /// The FB input declaration and the call both take the parameter name from here, which
        /// keeps them in step.
        /// </summary>
        static string CmdParam(string member) => member;

        static string FbSource(Template t)
        {
            // The catalogue entry's own source takes precedence over the generated one.
            if (!string.IsNullOrEmpty(t.FbText)) return t.FbText!;

            var s = new StringBuilder();
            s.AppendLine($"FUNCTION_BLOCK \"FB_{t.Kind}\"");
            s.AppendLine("{ S7_Optimized_Access := 'TRUE' }");
            s.AppendLine("AUTHOR : JalroLin");
            s.AppendLine("FAMILY : Equipment");
            s.AppendLine("VERSION : 1.0");
            s.AppendLine($"//{Esc(t.Description)}");
            s.AppendLine("   VAR_INPUT");
            // Inputs are the commands, then the 'I' signals, then ExtraInputs. Append adds no
            // newline, so each inserted text must end with its own line break.
            foreach (var c in t.Commands) s.AppendLine($"      {CmdParam(c)} : Bool;");
            foreach (var sig in t.Signals.Where(x => x.Dir == 'I'))
                s.AppendLine($"      {sig.Param} : Bool;   // {sig.Comment}");
            s.Append(t.ExtraInputs);
            s.AppendLine("   END_VAR");
            s.AppendLine();
            s.AppendLine("   VAR_OUTPUT");
            foreach (var sig in t.Signals.Where(x => x.Dir == 'Q'))
                s.AppendLine($"      {sig.Param} : Bool;   // {sig.Comment}");
            s.Append(t.Outputs);
            s.AppendLine("   END_VAR");
            s.AppendLine();
            s.AppendLine("   VAR");
            s.Append(t.Statics);
            s.AppendLine("   END_VAR");
            s.AppendLine();
            s.AppendLine("BEGIN");
            s.Append(t.Body);
            s.AppendLine("END_FUNCTION_BLOCK");
            return s.ToString();
        }

        /// <summary>
        /// Turns null into "" and CR or LF into spaces, so descriptions stay inside a one-line //
        /// comment.
        /// </summary>
        static string Esc(string s) => (s ?? "").Replace("\r", " ").Replace("\n", " ");
    }
}
