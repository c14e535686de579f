using System.Text;
using System.Text.RegularExpressions;
using JalroLin.Core.Generation.Templates;

namespace JalroLin.Core.Generation;

/// <summary>
/// Templates for standard equipment with fixed I/O shapes (pump, valve, motor). Each template
/// produces, from a list of instances — tag name plus the plant's own I/O addresses — an FB,
/// the equipment DB with one struct per instance, one call per instance in a generated FC,
/// and PLC tags for every connected address. The operator writes the I/O map, the template
/// writes the idiom.
///
/// Everything generated goes through the same checks as hand-written tags — addresses are
/// validated, instance tags are named and unique.
///
/// <para>The shapes are taken from <see cref="TemplateLibrary.Builtin"/> and turned into
/// <see cref="Template"/> entries by <see cref="FromTemplate"/>.</para>
/// </summary>
public static class BlockTemplates
{
    /// <summary>
    /// The built-in equipment catalog: the standard pump/valve/motor.
    /// Keyed by kind name (OrdinalIgnoreCase).
    /// </summary>
    public static readonly Dictionary<string, Template> Builtin =
        FromLibrary("pump", "valve", "motor");

    private static Dictionary<string, Template> FromLibrary(params string[] ids)
    {
        var d = new Dictionary<string, Template>(StringComparer.OrdinalIgnoreCase);
        foreach (var id in ids)
            if (TemplateLibrary.Builtin.TryGetValue(id, out var et)) d[id] = FromTemplate(et);
        return d;
    }

    /// <summary>
    /// A library equipment template as a generator template: kind, description, command
    /// members, shipped FB source and signals.
    /// </summary>
    public static Template FromTemplate(EquipmentTemplate et) => new()
    {
        Kind = et.Kind, Description = et.Description,
        Commands = et.Commands.Select(c => c.Name).ToArray(),
        FbText = et.FbSource,
        Signals = et.Signals.Select(s => new Signal
        {
            Role = s.Role, Dir = s.Dir, Param = s.Param, TagSuffix = s.TagSuffix,
            Comment = s.Comment,
        }).ToList(),
    };

    public sealed class Signal
    {
        /// <summary>I/O role, the key in <see cref="Instance.Io"/>.</summary>
        public string Role; public char Dir; // 'I' input, 'Q' output
        public string Param;            // FB parameter name (typically dir + Role)
        public string TagSuffix;        // tag name suffix (typically equals Role)
        public string Comment;
    }

    public sealed class Template
    {
        public string Kind;             // "pump"
        public string Description;
        public string[] Commands;       // DB struct input bits (command members)
        public List<Signal> Signals = new();
        // FB sections used when no complete FB source is shipped.
        public string? Body, Statics, ExtraInputs, Outputs;
        public string? FbText;              // complete FB source, when one is shipped
    }

    /// <summary>One equipment instance: its own tag and its plant I/O addresses.</summary>
    public sealed class Instance
    {
        public string Kind;             // which equipment-template id
        public string Tag;              // unique id, letters/digits/underscore (e.g. "P101")
        public string Description;
        public Dictionary<string, string> Io = new(StringComparer.OrdinalIgnoreCase);
    }

    public sealed class Result
    {
        /// <summary>filename → source.</summary>
        public Dictionary<string, string?> Files = new();
        public List<IoRow> Tags = new();
        public List<string> Problems = new();   // hard errors
        public List<string> Warnings = new();
        /// <summary>Block members generated ("FB_pump", "DB_Equipment", "FC_Equipment", "IDB_pump_P101"…).</summary>
        public List<string> Blocks = new();
    }

    /// <summary>
    /// The tag must start with a letter and is limited to 41 characters in total.
    /// </summary>
    private static readonly Regex TagRx = new("^[A-Za-z][A-Za-z0-9_]{0,40}$");

    /// <summary>
    /// Generate the equipment blocks and their PLC tags for a list of instances. Any instance
    /// with a problem is skipped and reported; generation still produces the rest.
    /// </summary>
    public static Result Generate(IList<Instance> instances, string tagTable
        = "Equipment IO", string version = "V21")
    {
        var result = new Result();
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var valid = new List<(Instance inst, Template t)>();

        foreach (var inst in instances)
        {
            // ---- validate ----
            if (!Builtin.TryGetValue(inst.Kind ?? "", out var t))
            {
                result.Problems.Add($"'{inst.Tag}': unknown template '{inst.Kind}' (pump, valve, motor)");
                continue;
            }
            if (string.IsNullOrWhiteSpace(inst.Tag) || !TagRx.IsMatch(inst.Tag))
            {
                result.Problems.Add($"'{inst.Tag}': equipment tag must start with a letter and use only letters, digits, _");
                continue;
            }
            // Tags are compared ignoring case, so "P101" and "p101" count as a collision.
            if (!ids.Add(inst.Tag))
            {
                result.Problems.Add($"'{inst.Tag}': duplicate equipment tag");
                continue;
            }
            // An unknown I/O role is reported but does not remove the instance, so the instance is
            // still generated without that role.
            foreach (var key in inst.Io.Keys)
                if (!t.Signals.Any(s => s.Role.Equals(key, StringComparison.OrdinalIgnoreCase)))
                    result.Problems.Add($"'{inst.Tag}': io role '{key}' does not exist on {t.Kind} (has: {string.Join(", ", t.Signals.Select(s => s.Role))})");
            valid.Add((inst, t));
        }

        // ---- types: one FB per kind that's actually instantiated ----
        foreach (var t in valid.Select(v => v.t).Distinct())
        {
            // The key puts every FB file ahead of the DB, the instance DBs and the FC, so that
            // sorting the file names gives a valid compile order.
            result.Files["10_FB_" + t.Kind + ".scl"] = FbSource(t);
            result.Blocks.Add("FB_" + t.Kind);
        }

        // ---- per-instance tags, in instance order ----
        foreach (var (inst, t) in valid)
        {
            foreach (var s in t.Signals)
            {
                // A signal that is missing or blank is only a warning. Its tag is never created,
                // and the call in the FC then leaves that parameter unconnected.
                if (!inst.Io.TryGetValue(s.Role, out var addr) || string.IsNullOrWhiteSpace(addr))
                {
                    result.Warnings.Add(s.Dir == 'I'
                        ? $"'{inst.Tag}.{s.Role}' has no address: {s.Param} stays FALSE forever"
                            + (s.Role == "thermal" ? " — that is a PERMANENT thermal fault; wire it or the equipment never runs" : "")
                        : $"'{inst.Tag}.{s.Role}' has no address: {s.Param} drives nothing");
                    continue;
                }
                // Parsing accepts E/A and spaced forms, but the tag always stores the normalised
                // "%I0.6" form that ToString gives.
                var a = IoAddress.Parse(addr);
                // The direction has to match the area, so an output role can never be wired to an
                // input address. Byte, word and dword addresses are refused because every signal
                // is Bool.
                if (a == null || a.Size != 'X' || (s.Dir == 'I' && a.Area != 'I') || (s.Dir == 'Q' && a.Area != 'Q'))
                { result.Problems.Add($"'{inst.Tag}.{s.Role}': '{addr}' must be a %{s.Dir} bit address"); continue; }
                // Tag names follow the pattern Dir_Tag_Suffix, for example "I_P101_thermal". The
                // FC looks the tags up again by this exact name, so the two formats must change
                // together.
                result.Tags.Add(new IoRow { Name = $"{s.Dir}_{inst.Tag}_{s.TagSuffix}", Address = a.ToString(),
                    DataType = "Bool", Comment = (inst.Tag + " " + s.Comment).Trim(), Table = tagTable, Line = result.Tags.Count + 1 });
            }
        }

        // The instance list mints PLC tags too: run the same correctness pass the tag
        // authoring applies — errors block — so a colliding equipment I/O list can't emit.
        foreach (var issue in IoListValidator.Validate(result.Tags).Where(x => x.IsError))
            result.Problems.Add(issue.Message);

        // ---- equipment DB: one struct of command bits per instance ----
        var db = new StringBuilder();
        db.AppendLine("DATA_BLOCK \"DB_Equipment\"");
        db.AppendLine("{ S7_Optimized_Access := 'TRUE' }");
        db.AppendLine("VERSION : 1.0");
        db.AppendLine("NON_RETAIN");
        db.AppendLine("   VAR");
        // The valid list holds only instances that passed validation, in input order. The DB
        // struct, the instance DBs and the FC calls all iterate it in that same order.
        foreach (var (inst, t) in valid)
        {
            db.AppendLine($"      {inst.Tag} : Struct   // {Esc(inst.Description ?? t.Kind)}");
            foreach (var cmd in t.Commands)
                db.AppendLine($"         {cmd} : Bool;");
            db.AppendLine("      END_STRUCT;");
        }
        db.AppendLine("   END_VAR");
        db.AppendLine("BEGIN");
        db.AppendLine("END_DATA_BLOCK");
        // When no instance is valid, the DB and FC files are left out entirely, even though their
        // text was built.
        if (valid.Count > 0)
        {
            result.Files["20_DB_Equipment.scl"] = db.ToString();
            result.Blocks.Add("DB_Equipment");
        }

        // ---- equipment FC: one instance DB and one call per instance ----
        var fc = new StringBuilder();
        fc.AppendLine("FUNCTION \"FC_Equipment\" : Void");
        fc.AppendLine("{ S7_Optimized_Access := 'TRUE' }");
        fc.AppendLine("VERSION : 1.0");
        fc.AppendLine("//Generated by JalroLin from equipment templates. Regenerate instead of editing.");
        fc.AppendLine("BEGIN");
        foreach (var (inst, t) in valid)
        {
            // The instance DB name includes the kind, so two kinds can never share an IDB name.
            // Tag uniqueness alone guarantees uniqueness within a kind.
            var idb = "IDB_" + t.Kind + "_" + inst.Tag;
            result.Files["30_" + idb + ".scl"] =
                $"DATA_BLOCK \"{idb}\"\n{{ S7_Optimized_Access := 'TRUE' }}\nVERSION : 1.0\nNON_RETAIN\n\"FB_{t.Kind}\"\n\nBEGIN\nEND_DATA_BLOCK\n";
            result.Blocks.Add(idb);

            var args = new List<string>();
            foreach (var cmd in t.Commands)
                args.Add($"{CmdParam(cmd)} := \"DB_Equipment\".{inst.Tag}.{cmd}");
            // Only signals whose tag actually exists are passed. An unwired input therefore keeps
            // the FB's default, which is FALSE for Bool.
            foreach (var s in t.Signals)
                if (result.Tags.Any(x => x.Name == $"{s.Dir}_{inst.Tag}_{s.TagSuffix}"))
                    args.Add(s.Dir == 'I'
                        ? $"{s.Param} := \"I_{inst.Tag}_{s.TagSuffix}\""
                        : $"{s.Param} => \"Q_{inst.Tag}_{s.TagSuffix}\"");

            fc.AppendLine($"    // {inst.Tag}: {Esc(inst.Description ?? t.Description)}");
            fc.AppendLine($"    \"{idb}\"({string.Join(",\n        ", args)});");
            fc.AppendLine();
        }
        fc.AppendLine("END_FUNCTION");
        if (valid.Count > 0)
        {
            result.Files["40_FC_Equipment.scl"] = fc.ToString();
            result.Blocks.Add("FC_Equipment");
        }

        // With no connected tags, no tag-table file is written at all.
        if (result.Tags.Count > 0)
            result.Files["TagTables/" + tagTable + ".xml"] = SimaticMlWriter.PlcTagTable(tagTable, result.Tags, version, null);

        return result;
    }

    private static string CmdParam(string member) => member;

    /// <summary>
    /// The complete FB for a template: its shipped source when present, otherwise assembled
    /// from the command bits, the signals and the template's own sections.
    /// </summary>
    private static string FbSource(Template t)
    {
        // When complete FB source is shipped, it is used verbatim and the section fields are
        // ignored.
        if (!string.IsNullOrEmpty(t.FbText)) return t.FbText;

        var sb = new StringBuilder();
        sb.AppendLine($"FUNCTION_BLOCK \"FB_{t.Kind}\"");
        sb.AppendLine("{ S7_Optimized_Access := 'TRUE' }");
        sb.AppendLine("AUTHOR : JalroLin");
        sb.AppendLine("FAMILY : Equipment");
        sb.AppendLine("VERSION : 1.0");
        sb.AppendLine($"//{Esc(t.Description)}");
        sb.AppendLine("   VAR_INPUT");
        foreach (var cmd in t.Commands)
            sb.AppendLine($"      {CmdParam(cmd)} : Bool;");
        foreach (var s in t.Signals.Where(s => s.Dir == 'I'))
            sb.AppendLine($"      {s.Param} : Bool;   // {s.Comment}");
        // The raw sections are appended without a newline being added, so each one must end with
        // its own line break.
        sb.Append(t.ExtraInputs);
        sb.AppendLine("   END_VAR");
        sb.AppendLine();
        sb.AppendLine("   VAR_OUTPUT");
        foreach (var s in t.Signals.Where(s => s.Dir == 'Q'))
            sb.AppendLine($"      {s.Param} : Bool;   // {s.Comment}");
        sb.Append(t.Outputs);
        sb.AppendLine("   END_VAR");
        sb.AppendLine();
        sb.AppendLine("   VAR");
        sb.Append(t.Statics);
        sb.AppendLine("   END_VAR");
        sb.AppendLine();
        sb.AppendLine("BEGIN");
        sb.Append(t.Body);
        sb.AppendLine("END_FUNCTION_BLOCK");
        return sb.ToString();
    }

    /// <summary>Normalise a description for a SCL comment (no newlines).</summary>
    private static string Esc(string s) => (s ?? "").Replace("\r", " ").Replace("\n", " ");
}

public sealed class IoRow
{
    public int Line;                         // 1-based spreadsheet row, for error messages
    public string Name;
    public string Address;                   // as written: "%I0.6", "IB800", "I 800"
    public string DataType;                  // "" when the I/O type column was absent
    public string Comment;
    // EPLAN columns (all optional — absent on spreadsheets authored by hand).
    public string Table;                     // tag-table name
    public string Station;                   // device/cabinet/location, e.g. "PLC_1"
    public string Module;                    // module name from the EPLAN device tree
    public string OrderNumber;               // MLFB (6ES7 131-6BF00-0BA0)
    public string Firmware;                  // FW version, e.g. "V2.9"
    public int? Slot;
}

/// <summary>
/// A %I/%Q/%M/%A/%E address in S7 notation. Parsing is deliberately strict:
/// an operator list with a typo'd address must fail at the typo, not at import time in TIA.
/// </summary>
public sealed class IoAddress
{
    /// <summary>
    /// The % sign and the spaces are optional and the letters ignore case, so "%I0.6", "IB800", "I
    /// 800" and "e 0.6" all parse. The bit group only accepts 0-7.
    /// </summary>
    static readonly Regex Rx = new(
        @"^%?\s*(?<a>[IEQAM])\s*(?<s>[XBWD])?\s*(?<b>\d+)(\.(?<bit>[0-7]))?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public char Area;        // I, Q, M  (E and A are S7 400-style synonyms for I and Q)
    public char Size;        // X bit, B byte, W word, D double word
    public int Byte;
    public int Bit;          // 0-7; 0 for B/W/D

    /// <summary>
    /// Every size other than X, B or W counts as 4 bytes, which means D.
    /// </summary>
    public int Bytes => Size switch { 'X' or 'B' => 1, 'W' => 2, _ => 4 };

    public override string ToString() =>
        Size == 'X' ? $"%{Area}{Byte}.{Bit}" : $"%{Area}{Size}{Byte}";

    public static IoAddress? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var m = Rx.Match(text.Trim());
        if (!m.Success) return null;
        char area = char.ToUpperInvariant(m.Groups["a"].Value[0]);
        if (area == 'E') area = 'I';
        if (area == 'A') area = 'Q';
        char size = m.Groups["s"].Success ? char.ToUpperInvariant(m.Groups["s"].Value[0]) : 'X';
        bool hasBit = m.Groups["bit"].Success;
        // A bare byte number with no size letter and no bit is refused rather than guessed.
        if (size == 'X' && !hasBit) return null;   // "%I3" is ambiguous: 3.0 or byte 3?
        // The reverse case is also refused: a byte, word or dword address with a ".bit" part, such
        // as "IB3.1".
        if (size != 'X' && hasBit) return null;
        // The byte number is unbounded, apart from int.Parse itself, which throws on more digits
        // than an int can hold.
        return new IoAddress { Area = area, Size = size,
            Byte = int.Parse(m.Groups["b"].Value, System.Globalization.CultureInfo.InvariantCulture),
            Bit = hasBit ? m.Groups["bit"].Value[0] - '0' : 0 };
    }

    public static string DefaultType(IoAddress a) => a.Size switch { 'X' => "Bool", 'B' => "Byte", 'W' => "Int", _ => "DInt" };

    public static bool TypeFits(IoAddress a, string type)
    {
        // Type names are compared ignoring case and surrounding whitespace. A null type counts as
        // empty, which fits no size.
        var t = (type ?? "").Trim().ToLowerInvariant();
        return a.Size switch
        {
            'X' => t == "bool",
            'B' => t is "byte" or "sint" or "usint" or "char",
            'W' => t is "int" or "word" or "uint",
            _ => t is "dint" or "dword" or "real" or "udint" or "time",
        };
    }
}

/// <summary>One finding about an I/O list: error or warning, with its line.</summary>
public sealed class IoIssue
{
    public int Line;       // 0 = the list as a whole
    public bool IsError;
    public string Message;
    public override string ToString() => $"{(IsError ? "ERROR" : "warn ")} line {Line}: {Message}";
}
