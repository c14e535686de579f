/*
 * Drafts an equipment model from I/O list rows and lifts an exported block into a template
 * skeleton. FromIoList groups rows by the name part before the last separator. It scores every
 * candidate template by how many rows bind to its signals and keeps the best one per group. It
 * then builds the model JSON, recording each guess and each unplaced row in a Draft.
 * ExtractTemplate walks the block's interface sections to write SCL declarations and a manifest,
 * using SectionOf to pick each section's keyword.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Generation.Templates;

namespace JalroLin.Core.Generation.Model
{
    /// <summary>Starts a JalroLin object model from an I/O list: each row → a guessed
    /// <c>&lt;equipment&gt;.&lt;signal&gt;</c> io mapping onto the template's declared
    /// signals, grouped into one block per equipment with the first row comment as the
    /// instance description. Every guess is reported; the model still needs review.</summary>
    public static class ModelHelpers
    {
        // Signal-name suffixes accepted for a template role.
        static readonly Dictionary<string, string> Synonyms =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Fb"]="running", ["Feedback"]="running", ["RunFb"]="running", ["Rng"]="running",
                ["Trip"]="thermal", ["Ol"]="thermal", ["Overload"]="thermal", ["Thermal"]="thermal",
                ["Opn"]="open", ["Cmd"]="run", ["Start"]="run", ["Fwd"]="forward", ["Rev"]="reverse",
                ["Zso"]="opened", ["Zsc"]="closed", ["Lso"]="opened", ["Lsc"]="closed",
                ["Rem"]="local", ["Loc"]="local", ["Pv"]="raw", ["Ai"]="raw", ["Level"]="raw", ["Value"]="raw",
            };
        // Preference order when several templates match an equipment's signals.
        static readonly string[] Preferred = { "motor_dol", "valve_onoff", "motor_reversing", "motor_stardelta",
            "valve_analog", "ai_channel", "ao_channel", "di_channel", "vfd_profidrive" };

        /// <summary>
        /// Result of FromIoList: Guesses gets one line per drafted equipment, and Unmatched gets
        /// one line per row that had no pattern, no matching template, or went unused.
        /// </summary>
        public sealed class Draft
        {
            /// <summary>
            /// Stays null until FromIoList has built every equipment entry.
            /// </summary>
            public JObject Model;
            public List<string> Guesses = new List<string>();
            public List<string> Unmatched = new List<string>();
        }

        public static Draft FromIoList(IList<IoRow> rows, IReadOnlyDictionary<string, EquipmentTemplate> templates,
                                        string cpuFamily = "S7-1500", string tiaVersion = "V19")
        {
            var d = new Draft();
            // group by <equipment>: everything before the LAST underscore/dot is the
            // instance name and the remainder the template signal ("Motor1_Run_Cmd"
            // → Motor1_Run + Cmd; "MixPv.Level" style separators handled too).
            var groups = new Dictionary<string, List<(IoRow row, string suffix)>>(StringComparer.OrdinalIgnoreCase);
            // Holds each tag once, in first-seen order, so equipment appear in I/O list order; the
            // case-insensitive dictionary merges "Motor1_Run" and "MOTOR1_RUN" under the first
            // spelling.
            var order = new List<string>();
            foreach (var row in rows)
            {
                // Strips one leading area prefix and treats a null name as empty, e.g.
                // "DI_Motor1_Run_Cmd" becomes "Motor1_Run_Cmd".
                var nm = Regex.Replace(row.Name ?? "", "^(I|Q|DI|DO|AI|AO|IW|QW)_", "", RegexOptions.IgnoreCase);
                int cut = nm.LastIndexOfAny(new[] { '_', '.' });
                // Rejects names with no separator (-1) or one in first place (0), since either
                // leaves no equipment part; a trailing separator still passes, with an empty
                // suffix.
                if (cut <= 0)
                {
                    d.Unmatched.Add(row.Name + ": no <equipment>_<signal> pattern");
                    continue;
                }
                // Dots left in the equipment part become underscores, so "Tank.Mix.Level" gives
                // tag "Tank_Mix" and suffix "Level".
                var tag = nm.Substring(0, cut).Replace('.', '_');
                if (!groups.TryGetValue(tag, out var g)) groups[tag] = g = new List<(IoRow, string)>();
                // The list is empty only when it was just created, so each tag is added to order
                // once.
                if (g.Count == 0) order.Add(tag);
                g.Add((row, nm.Substring(cut + 1)));
            }

            // Templates not in the preference list sort after it, by id.
            var sorted = templates.Values.Where(t => t.Signals.Count > 0 && t.Category != "comms")
                .OrderBy(t => { int i = Array.IndexOf(Preferred, t.Id); return i >= 0 ? i : 99; })
                .ThenBy(t => t.Id).ToList();

            var eqs = new JArray();
            var areas = new List<string>();
            foreach (var tag in order)
            {
                var g = groups[tag];
                // Starting at zero means a template needs a positive score to win; the strict
                // comparison lets the earlier template in sorted order keep a tie.
                EquipmentTemplate best = null; int bestScore = 0; Dictionary<string, string> bestIo = null;
                foreach (var t in sorted)
                {
                    // Maps role to address text; rebuilt for each template so scores don't leak
                    // between candidates.
                    var io = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var (row, suffix) in g)
                    {
                        // A null parse fails the a != null test below, so that row binds to no
                        // signal.
                        var a = IoAddress.Parse(row.Address);
                        // A signal matches by tag suffix, role or synonym role. Input signals need
                        // an I-area address and output signals any other area, and the type must
                        // fit. A role already bound is skipped, so the first row claiming a role
                        // wins.
                        var sig = t.Signals.FirstOrDefault(x =>
                            (string.Equals(x.TagSuffix, suffix, StringComparison.OrdinalIgnoreCase)
                             || x.Role.Equals(suffix, StringComparison.OrdinalIgnoreCase)
                             || (Synonyms.TryGetValue(suffix, out var syn) && x.Role == syn))
                            && a != null && (x.Dir == 'I') == (a.Area == 'I') && IoAddress.TypeFits(a, x.Type)
                            && !io.ContainsKey(x.Role));
                        // sig is non-null only when a passed the null check, so a is safe to
                        // format here.
                        if (sig != null) io[sig.Role] = a.ToString();
                    }
                    // Each bound row adds 10 and each missing required signal subtracts 1: three
                    // bound rows with two required signals unbound gives 30 - 2 = 28.
                    int score = io.Count * 10 - t.Signals.Count(s => s.Required && !io.ContainsKey(s.Role));
                    if (io.Count > 0 && score > bestScore) { best = t; bestScore = score; bestIo = io; }
                }
                // Every row of the group is reported, since no template bound any of them.
                if (best == null)
                {
                    d.Unmatched.AddRange(g.Select(s => s.row.Name + ": no template signal matches '" + s.suffix + "'"));
                    continue;
                }
                // Takes the first non-blank Table value among the group's rows, else "Main"; areas
                // keeps raw names in first-seen order.
                var area = g.Select(s => s.row.Table).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "Main";
                if (!areas.Contains(area)) areas.Add(area);
                // The tag is made an identifier by turning each character outside letters, digits
                // and underscore into an underscore.
                eqs.Add(new JObject
                {
                    ["tag"] = Regex.Replace(tag, "[^A-Za-z0-9_]", "_"),
                    ["template"] = best.Id, ["area"] = area,
                    ["description"] = g.Select(s => s.row.Comment).FirstOrDefault(c => !string.IsNullOrWhiteSpace(c)) ?? tag,
                    ["io"] = new JObject(bestIo.Select(kv => new JProperty(kv.Key, (object)kv.Value)).ToArray())
                });
                // Lists every row of the group, including rows the chosen template left unbound.
                d.Guesses.Add(tag + ": drafted as " + best.Id + " from "
                    + string.Join(", ", g.Select(s => s.row.Name))
                    + " (io " + string.Join(", ", bestIo.Select(kv => kv.Key + "=" + kv.Value)) + ")"
                    + " — confirm the template and the role of each signal");
                // A row counts as used when its formatted address is among the bound addresses, so
                // a row sharing an address with a bound row is not reported.
                foreach (var (row, _) in g.Where(s => !bestIo.Values.Contains(IoAddress.Parse(s.row.Address)?.ToString())))
                    d.Unmatched.Add(row.Name + ": not used by " + tag + " (" + best.Id + ")");
            }

            // Areas get an identifier id and keep the raw name; after this, each equipment's area
            // is rewritten to the same identifier form so it matches an area id.
            d.Model = new JObject
            {
                ["schema"] = "jalrolin.equipment/1", ["plc"] = "PLC_1",
                ["cpu_family"] = cpuFamily, ["tia_version"] = tiaVersion,
                ["cultures"] = new JArray("en-US"),
                ["alarms"] = new JObject { ["classes"] = new JArray("Errors", "Warnings") },
                ["areas"] = new JArray(areas.Select(a => new JObject
                    { ["id"] = Regex.Replace(a, "[^A-Za-z0-9_]", "_"), ["name"] = a })),
                ["equipment"] = eqs, ["comms"] = new JArray(),
                ["hmi"] = new JObject { ["kind"] = "none" }
            };
            // each equipment's area becomes the identifier form of the area id.
            foreach (var e in eqs) e["area"] = Regex.Replace((string)e["area"], "[^A-Za-z0-9_]", "_");
            return d;
        }

        /// <summary>Lifts an exported block (interface + networks JSON) into an
        /// equipment-template skeleton: inputs become parameters, Bool outputs become
        /// statuses, signals, commands, alarms and tests are left empty. The skeleton
        /// is a review target, not a finished template.</summary>
        public static (JObject manifest, string scl, List<string> guesses) ExtractTemplate(
            JObject block, string id)
        {
            var guesses = new List<string>();
            var name = (string)block["name"];
            // A name already shaped "FB_" plus an uppercase letter is kept. Otherwise
            // non-alphanumerics are stripped and "FB_" is prefixed, so "FB_pump" becomes
            // "FB_FBpump"; a null name gives "FB_Block".
            var fb = Regex.IsMatch(name ?? "", @"^FB_[A-Z]") ? name : "FB_" + Regex.Replace(name ?? "Block", "[^A-Za-z0-9]", "");
            // Also fires for a null name, since fb is then never null.
            if (fb != name) guesses.Add("FB renamed " + name + " → " + fb + " (naming prefix)");

            var parameters = new JArray();
            var statuses = new JArray();
            var scl = new System.Text.StringBuilder();
            scl.Append("FUNCTION_BLOCK \"" + fb + "\"\n{ S7_Optimized_Access := 'TRUE' }\nAUTHOR : JalroLin\nFAMILY : Equipment\nVERSION : 1.0\n//Extracted from " + name + " by template_extract — review before use.\n");
            // A missing or non-array interface yields no sections; non-object entries are ignored.
            foreach (var sec in ((block["interface"] as JArray) ?? new JArray()).OfType<JObject>())
            {
                var kind = (string)sec["section"] ?? "";
                // Sections with no SectionOf entry are dropped from both the SCL and the manifest.
                if (!SectionOf.TryGetValue(kind, out var kw)) continue;
                var members = ((sec["members"] as JArray) ?? new JArray()).OfType<JObject>().ToList();
                // Empty sections emit no VAR block at all.
                if (members.Count == 0) continue;
                scl.Append("   " + kw + "\n");
                foreach (var m in members)
                {
                    // A member without a type is declared as Bool.
                    var mn = (string)m["name"]; var ty = (string)m["type"] ?? "Bool";
                    var init = (string)m["start_value"];
                    // The start value becomes an initializer; newlines in the comment are
                    // flattened so the trailing line comment stays on one line.
                    scl.Append("      " + mn + " : " + ty + (init != null ? " := " + init : "") + ";" + ((string)m["comment"] is string cm ? "   // " + cm.Replace("\n", " ") : "") + "\n");
                    // Every input becomes a parameter, with its comment falling back to the member
                    // name.
                    if (kw == "VAR_INPUT") parameters.Add(new JObject { ["name"] = mn, ["type"] = ty, ["default"] = init, ["comment"] = (string)m["comment"] ?? mn });
                    // Only Bool outputs become statuses, each bound to the FB parameter of the
                    // same name.
                    if (kw == "VAR_OUTPUT" && ty == "Bool") statuses.Add(new JObject { ["name"] = mn, ["param"] = mn, ["type"] = ty, ["comment"] = (string)m["comment"] });
                }
                scl.Append("   END_VAR\n\n");
            }
            scl.Append("BEGIN\n");
            // Fidelity is compared case-insensitively; any other value, or none, leaves a
            // placeholder body.
            bool hasBody = string.Equals((string)block["fidelity"], "native", StringComparison.OrdinalIgnoreCase);
            if (hasBody)
                foreach (var net in ((block["networks"] as JArray) ?? new JArray()).OfType<JObject>())
                    scl.Append(((string)net["scl"] ?? "").TrimEnd()).Append('\n');
            else { scl.Append("    ; // TODO: body not copied — source fidelity is not native SCL; write it in SCL\n"); guesses.Add("body not copied (fidelity " + ((string)block["fidelity"] ?? "unknown") + ")"); }
            scl.Append("END_FUNCTION_BLOCK\n");

            var manifest = new JObject
            {
                ["schema"] = "jalrolin.template/1", ["id"] = id, ["version"] = "0.1",
                ["title"] = name, ["fb"] = fb, ["category"] = "equipment",
                ["description"] = "Extracted from " + name + " — describe the behaviour.",
                ["signals"] = new JArray(), ["parameters"] = parameters, ["commands"] = new JArray(),
                ["statuses"] = statuses, ["alarms"] = new JArray(), ["tests"] = new JArray()
            };
            // Added on every call, because the manifest always leaves these arrays empty.
            guesses.Add("signals, HMI commands, alarms (ISA-18.2 rationalisation) and SimHarness tests are empty: fill them in");

            return (manifest, scl.ToString(), guesses);
        }

        /// <summary>
        /// Keys are case-insensitive; "Constant" maps to the two-word keyword "VAR CONSTANT".
        /// </summary>
        static readonly Dictionary<string, string> SectionOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        { ["Input"] = "VAR_INPUT", ["Output"] = "VAR_OUTPUT", ["InOut"] = "VAR_IN_OUT",
          ["Static"] = "VAR", ["Temp"] = "VAR_TEMP", ["Constant"] = "VAR CONSTANT" };
    }
}
