using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Generation.Templates;

namespace JalroLin.Core.Generation.Model;

/// <summary>
/// Scaffolding for the two CAEx-shaped authorings of TIA-SCL.md (§17.3):
/// drafting an equipment model from a flat IO/tag list, and extracting a
/// candidate template from an existing SCL block. Both output JSON for a
/// human/agent to review — neither writes to a project: the equivalent of
/// TIA Project Generator's IO→batch-file step and its SCLDatabase export.
/// </summary>
public static class ModelHelpers
{
    /// <summary>Role synonyms seen in plant spreadsheets, keyed by the tag suffix.</summary>
    private static readonly Dictionary<string, string> Synonyms = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Fb"] = "running", ["Feedback"] = "running", ["RunFb"] = "running", ["Rng"] = "running",
        ["Trip"] = "thermal", ["Ol"] = "thermal", ["Overload"] = "thermal", ["Thermal"] = "thermal",
        ["Opn"] = "open", ["Cmd"] = "run", ["Start"] = "run", ["Fwd"] = "forward", ["Rev"] = "reverse",
        ["Zso"] = "opened", ["Zsc"] = "closed", ["Lso"] = "opened", ["Lsc"] = "closed",
        ["Rem"] = "local", ["Loc"] = "local", ["Pv"] = "raw", ["Ai"] = "raw", ["Level"] = "raw", ["Value"] = "raw",
    };

    /// <summary>Preferred first-match order among structurally equal equipment types.</summary>
    private static readonly string[] Preferred =
        new[] { "motor_dol", "valve_onoff", "motor_reversing", "motor_stardelta", "valve_analog",
                "ai_channel", "ao_channel", "di_channel", "vfd_profidrive" };

    /// <summary>
    /// Group flat IO rows by their <c>&lt;equipment&gt;_&lt;signal&gt;</c> tag name and match each group
    /// against the templates — the IO-list tool's conversion step. Unmatched rows are returned for the
    /// caller to report; low-confidence matches are drafted and flagged for review.
    /// </summary>
    public static Draft FromIoList(
        IList<IoRow> rows,
        IReadOnlyDictionary<string, EquipmentTemplate> templates,
        string cpuFamily = "S7-1500",
        string tiaVersion = "V19")
    {
        var draft = new Draft();
        var groups = new Dictionary<string, List<(IoRow Row, string Suffix)>>(StringComparer.OrdinalIgnoreCase);
        var groupOrder = new List<string>();
        foreach (var r in rows)
        {
            // The IO-type prefix is stripped first, so that "DI_P101_Run" and "P101_Run" land in
            // the same group. A null name becomes empty and is then reported as unmatched.
            var name = Regex.Replace(r.Name ?? "", @"^(I|Q|DI|DO|AI|AO|IW|QW)_", "", RegexOptions.IgnoreCase);
            // The split is at the last separator, so "Line1.P101_Fb" gives the group "Line1_P101"
            // and the suffix "Fb". A cut at index 0 would leave an empty equipment name.
            var cut = name.LastIndexOfAny(new[] { '_', '.' });
            // This also catches names with no separator at all, where the index is -1.
            if (cut <= 0)
            {
                draft.Unmatched.Add($"{r.Name}: no <equipment>_<signal> pattern");
                continue;
            }
            // A dot inside the equipment part becomes an underscore, so "A.B_x" and "A_B_x" fall
            // into one group. The dictionary ignores case, so groups merge across case as well.
            var equip = name[..cut].Replace('.', '_');
            if (!groups.TryGetValue(equip, out var g))
            {
                groups[equip] = g = new();
                // The group order is kept separately so that the drafted equipment follows the
                // spreadsheet order rather than dictionary order.
                groupOrder.Add(equip);
            }
            g.Add((r, name[(cut + 1)..]));
        }

        // Preferred templates first, the rest by id; a later template only wins on a strictly higher score.
        var equipTemplates = templates.Values
            .Where(t => t.Signals.Count > 0 && t.Category != "comms")
            .OrderBy(t => Array.IndexOf(Preferred, t.Id) is var i && i >= 0 ? i : 99)
            .ThenBy(t => t.Id)
            .ToList();
        var equipment = new JArray();
        var areaSet = new List<string>();
        foreach (var equip in groupOrder)
        {
            var sigs = groups[equip];
            EquipmentTemplate? best = null;
            // A start of zero means a template needs a positive score to be chosen at all.
            int bestScore = 0;
            Dictionary<string, string>? bestIo = null;
            foreach (var t in equipTemplates)
            {
                // The io map is rebuilt for each template so that a losing template leaves nothing
                // behind in the winner's map.
                var io = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var (row, suffix) in sigs)
                {
                    var addr = IoAddress.Parse(row.Address);
                    // A signal fits on its tag suffix, on its role, or on a synonym of the suffix.
                    // Its direction must agree with the address area, and a role already filled is
                    // skipped, so two rows never claim the same role.
                    var sig = t.Signals.FirstOrDefault(x =>
                        (x.TagSuffix.Equals(suffix, StringComparison.OrdinalIgnoreCase)
                         || x.Role.Equals(suffix, StringComparison.OrdinalIgnoreCase)
                         || (Synonyms.TryGetValue(suffix, out var syn) && x.Role == syn))
                        && addr != null && x.Dir == 'I' == (addr.Area == 'I') && IoAddress.TypeFits(addr, x.Type)
                        && !io.ContainsKey(x.Role));
                    // The address cannot be null here, because the predicate above only matches
                    // when it parsed.
                    if (sig != null) io[sig.Role] = addr!.ToString();
                }
                // Each matched role is worth 10 and each missing required role costs 1, so
                // coverage always outweighs completeness. Example: 3 roles matched with 2 required
                // missing scores 28, and 2 roles matched with none missing scores 20.
                int score = io.Count * 10 - t.Signals.Count(s => s.Required && !io.ContainsKey(s.Role));
                // The strict greater-than keeps the earlier template on a tie, which is why the
                // Preferred order decides among equal scores. A group with no matched role never
                // wins, even though its score could still be positive.
                if (io.Count > 0 && score > bestScore) { best = t; bestScore = score; bestIo = io; }
            }
            if (best == null)
            {
                // When no template matches, every row of the group is reported, with its own
                // suffix.
                draft.Unmatched.AddRange(sigs.Select(s => $"{s.Row.Name}: no template signal matches '{s.Suffix}'"));
                continue;
            }
            // The spreadsheet's own area (a 'Tablename' column) decides which shop-floor area a device
            // belongs to; falls back to "Main" only when no area column was filled in at all.
            var area = sigs.Select(s => s.Row.Table).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "Main";
            // Areas are listed in first-seen order with no duplicates. Two area names that become
            // the same id after sanitising still give two entries.
            if (!areaSet.Contains(area)) areaSet.Add(area);
            var obj = new JObject
            {
                ["tag"] = Regex.Replace(equip, @"[^A-Za-z0-9_]", "_"),
                ["template"] = best.Id,
                ["area"] = area,
                ["description"] = sigs.Select(s => s.Row.Comment).FirstOrDefault(c => !string.IsNullOrWhiteSpace(c)) ?? equip,
                ["io"] = new JObject(bestIo!.Select(kv => new JProperty(kv.Key, kv.Value))),
            };
            equipment.Add(obj);
            draft.Guesses.Add($"{equip}: drafted as {best.Id} from {string.Join(", ", sigs.Select(s => s.Row.Name))} "
                              + $"(io {string.Join(", ", bestIo!.Select(kv => kv.Key + "=" + kv.Value))}) — confirm the template and the role of each signal");
            // A row counts as used only when its normalised address is among the chosen io values.
            // Two rows that share an address therefore both count as used even though only one was
            // mapped.
            foreach (var (row, _) in sigs.Where(s => !bestIo.Values.Contains(IoAddress.Parse(s.Row.Address)?.ToString())))
                draft.Unmatched.Add($"{row.Name}: not used by {equip} ({best.Id})");
        }

        draft.Model = new JObject
        {
            ["schema"] = "jalrolin.equipment/1",
            ["plc"] = "PLC_1",
            ["cpu_family"] = cpuFamily,
            ["tia_version"] = tiaVersion,
            ["cultures"] = new JArray("en-US"),
            ["alarms"] = new JObject { ["classes"] = new JArray("Errors", "Warnings") },
            ["areas"] = new JArray(areaSet.Select(a => new JObject { ["id"] = Regex.Replace(a, @"[^A-Za-z0-9_]", "_"), ["name"] = a })),
            ["equipment"] = equipment,
            ["comms"] = new JArray(),
            ["hmi"] = new JObject { ["kind"] = "none" },
        };
        // area id must match its name in the area list (a-z, A-Z, 0-9, underscore)
        foreach (var e in equipment)
            e["area"] = Regex.Replace((string)e!["area"]!, @"[^A-Za-z0-9_]", "_");
        return draft;
    }

    private static readonly Dictionary<string, string> SectionOf = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Input"] = "VAR_INPUT", ["Output"] = "VAR_OUTPUT", ["InOut"] = "VAR_IN_OUT",
        ["Static"] = "VAR", ["Temp"] = "VAR_TEMP", ["Constant"] = "VAR CONSTANT",
    };

    /// <summary>
    /// Turn a parsed SCL block (JalroLin.Core.Scl.ProjectParser output shape) into a candidate template (§17.3).
    /// </summary>
    public static (JObject Template, string Scl, List<string> Todos) ExtractTemplate(JObject block, string id)
    {
        var todos = new List<string>();
        var name = (string?)block["name"];
        // A name that already starts with "FB_" and an uppercase letter is kept. Otherwise every
        // non-alphanumeric character is dropped, including underscores, before the prefix is
        // added.
        var fb = Regex.IsMatch(name ?? "", @"^FB_[A-Z]") ? name! : "FB_" + Regex.Replace(name ?? "Block", @"[^A-Za-z0-9]", "");
        if (fb != name) todos.Add($"FB renamed {name} → {fb} (naming prefix)");

        var parameters = new JArray();
        var outputs = new JArray();
        var varBlock = new StringBuilder();
        varBlock.Append($"FUNCTION_BLOCK \"{fb}\"\n{{ S7_Optimized_Access := 'TRUE' }}\nAUTHOR : JalroLin\n" +
                        $"FAMILY : Equipment\nVERSION : 1.0\n//Extracted from {name} by template_extract — review before use.\n");
        // Declaration order per section is preserved in the raw interface order.
        foreach (var memberO in (block["interface"] as JArray ?? new JArray()).OfType<JObject>())
        {
            if (!SectionOf.TryGetValue((string?)memberO["section"] ?? "", out var section)) continue;
            var fields = (memberO["members"] as JArray ?? new JArray()).OfType<JObject>().ToList();
            // An empty section writes no VAR header at all.
            if (fields.Count == 0) continue;
            varBlock.Append($"   {section}\n");
            foreach (var f in fields)
            {
                var fn = (string?)f["name"]!;
                // A member without a type is written as Bool.
                var ft = (string?)f["type"] ?? "Bool";
                var def = (string?)f["start_value"];
                // Line breaks in a comment are flattened so the trailing // comment stays on one
                // line.
                varBlock.Append($"      {fn} : {ft}{(def != null ? " := " + def : "")};" +
                                $"{((string?)f["comment"] is string cm ? "   // " + cm.Replace("\n", " ") : "")}\n");
                if (section == "VAR_INPUT")
                    parameters.Add(new JObject { ["name"] = fn, ["type"] = ft, ["default"] = def, ["comment"] = (string?)f["comment"] ?? fn });
                // Only Bool outputs become statuses; outputs of other types stay in the SCL but
                // are left out of the template.
                if (section == "VAR_OUTPUT" && ft == "Bool")
                    outputs.Add(new JObject { ["name"] = fn, ["param"] = fn, ["type"] = ft, ["comment"] = (string?)f["comment"] });
            }
            varBlock.Append("   END_VAR\n\n");
        }
        varBlock.Append("BEGIN\n");

        // Body: native SCL only; anything else (graphs need a compiled model) is left for the author.
        bool native = string.Equals((string?)block["fidelity"], "native", StringComparison.OrdinalIgnoreCase);
        // Networks are appended in array order, with their trailing whitespace trimmed and each
        // followed by one newline.
        if (native)
            foreach (var net in (block["networks"] as JArray ?? new JArray()).OfType<JObject>())
                varBlock.Append(((string?)net["scl"] ?? "").TrimEnd()).Append("\n");
        else
        {
            // The lone semicolon keeps the block body non-empty.
            varBlock.Append("    ; // TODO: body not copied — source fidelity is not native SCL; write it in SCL\n");
            todos.Add($"body not copied (fidelity {(string?)block["fidelity"] ?? "unknown"})");
        }
        varBlock.Append("END_FUNCTION_BLOCK\n");

        var tpl = new JObject
        {
            ["schema"] = "jalrolin.template/1",
            ["id"] = id,
            ["version"] = "0.1",
            ["title"] = name,
            ["fb"] = fb,
            ["category"] = "equipment",
            ["description"] = $"Extracted from {name} — describe the behaviour.",
            ["signals"] = new JArray(),      // the author fills these in (TagSuffix/Role/Dir/Type/Required)
            ["parameters"] = parameters,
            ["commands"] = new JArray(),
            ["statuses"] = outputs,
            ["alarms"] = new JArray(),       // ISA-18.2 rationalisation is a human task
            ["tests"] = new JArray(),        // executable conformance: declare scenarios
        };
        todos.Add("signals, HMI commands, alarms (ISA-18.2 rationalisation) and SimHarness tests are empty: fill them in");
        return (tpl, varBlock.ToString(), todos);
    }
    /// <summary>Result of a draft: the equipment-model JSON.</summary>
    public sealed class Draft
    {
        public JObject? Model;
        public List<string> Guesses = new();
        public List<string> Unmatched = new();
    }
}
