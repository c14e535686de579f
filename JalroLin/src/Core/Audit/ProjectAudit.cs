using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Analysis;
using JalroLin.Core.Workspace;

namespace JalroLin.Core.Audit
{
    // Deterministic cross-block checks over the cached index — findings that are
    // false as often as not (a symbol written in two places, a timer left unwired, a
    // literal DB offset) but still worth a look, which is exactly what `findings.json`
    // with verdicts is for.
    //
    // This is NOT a correctness claim: every finding carries the rule that produced it
    // and, where one exists, a knowledge-base link to the general lesson. The one check
    // that is near-mechanical — Modbus bit numbering against the S7 Standard layout —
    // is computed, not matched on names.
    public static class ProjectAudit
    {
        // Profile `base` = the checks above, objective or near-objective.
        // Profile `style-scl-v1` = those plus deliberate house-style rules (block
        // prefixes, member casing, no I/O outside the I/O layer, block version, network
        // titles). Kept apart because those are opinions: naming them `base` would fail
        // compliant projects that never claimed to follow them.
        public const string BaseProfile = "base";
        public const string StyleProfile = "style-scl-v1";

        public sealed class Rule
        {
            public string Id;
            public string Title;
            public string Kb;        // knowledge-base path — the general lesson behind the finding
            public string Profile;   // base | style-scl-v1
        }

        public static readonly Rule[] Rules = new[]
        {
            new Rule { Id = "multiple-writers", Title = "Symbol written in more than one block", Kb = "knowledge/standards/scl-coding-standard.md", Profile = BaseProfile },
            new Rule { Id = "declared-never-written", Title = "Global DB member declared but never written", Profile = BaseProfile },
            new Rule { Id = "written-never-read", Title = "Written but never read (PLC or HMI by name)", Profile = BaseProfile },
            new Rule { Id = "unwired-fb-input", Title = "FB/FC input not wired at a call site (reads FALSE/0 forever)", Kb = "knowledge/simatic-ml/omitted-fb-input-is-silent.md", Profile = BaseProfile },
            new Rule { Id = "literal-db-offset", Title = "POKE/PEEK/BLKMOV with literal DB number or offset", Kb = "knowledge/standards/hardcoded-db-offsets.md", Profile = BaseProfile },
            new Rule { Id = "retain-on-volatile-db", Title = "Retain member in a command/HMI/process DB", Kb = "knowledge/patterns/settings-db-retain-split.md", Profile = BaseProfile },
            new Rule { Id = "mixed-lifetimes", Title = "Retain and non-retain members mixed in one DB", Kb = "knowledge/patterns/settings-db-retain-split.md", Profile = BaseProfile },
            new Rule { Id = "hmi-tag-no-plc-match", Title = "External HMI tag matches no PLC symbol (by name, heuristic)", Kb = "knowledge/openness/controllertag-basic-panels.md", Profile = BaseProfile },
            new Rule { Id = "lossy-rendering", Title = "LAD/FBD rendering is lossy — do not judge logic from the cache", Kb = "knowledge/openness/scl-render-drops-parallel-rails-and-coils.md", Profile = BaseProfile },
            new Rule { Id = "modbus-bit-mismatch", Title = "Standard-layout DB: Unused_NN does not match the computed Modbus bit", Kb = "knowledge/patterns/db-is-the-modbus-register-map.md", Profile = BaseProfile },
            // style-scl-v1-only rules. Each one is a house convention, not knowledge
            // about the PLC, so all four are gated behind the `style` profile.
            new Rule { Id = "style-prefix", Title = "Naming convention (FB_/FC_/DB_/IDB_/UDT_ block prefix, PascalCase members)", Kb = "knowledge/standards/scl-coding-standard.md", Profile = StyleProfile },
            new Rule { Id = "style-version-0.1", Title = "Block left at VERSION 0.1", Kb = "knowledge/standards/scl-coding-standard.md", Profile = StyleProfile },
            new Rule { Id = "style-io-outside-io-layer", Title = "%I/%Q accessed outside FC_Inputs/FC_Outputs", Kb = "knowledge/standards/scl-coding-standard.md", Profile = StyleProfile },
            new Rule { Id = "style-untitled-network", Title = "Untitled network", Kb = "knowledge/standards/scl-coding-standard.md", Profile = StyleProfile },
        };

        public static List<JObject> Run(TorvenexIndex ix, string profile = BaseProfile)
        {
            return Run(FromIndex(ix), profile);
        }

        // The checks themselves run over plain records rather than a TorvenexIndex.
        //
        // Input.Records are merged attribute bags — one per block.
        public sealed class Input
        {
            public List<JObject> Records = new List<JObject>();
            public List<JObject> HmiTags = new List<JObject>();
        }

        // Project-wide audit input built from a TorvenexIndex.
        public static Input FromIndex(TorvenexIndex ix)
        {
            var input = new Input();
            foreach (JObject e in ix.Manifest)
            {
                JObject rec = ix.LoadRecord(e);
                if (rec == null) continue;
                if ((string)e["kind"] == "hmi")
                {
                    // HMI tags ride along inside the HMI's own record.
                    if ((string)rec["type"] == "HmiTagTable")
                        foreach (JObject t in (rec["tags"] as JArray ?? new JArray()).OfType<JObject>())
                        {
                            var h = (JObject)t.DeepClone();
                            h["device"] = rec["device"];
                            input.HmiTags.Add(h);
                        }
                }
                else
                {
                    if (rec["fidelity"] == null)  // fall back to the manifest's fidelity
                        rec["fidelity"] = e["fidelity"];
                    input.Records.Add(rec);
                }
            }
            return input;
        }

        public static List<JObject> Run(Input input, string profile = BaseProfile)
        {
            var style = string.Equals(profile, StyleProfile, StringComparison.OrdinalIgnoreCase)
                || string.Equals(profile, "style", StringComparison.OrdinalIgnoreCase);
            var findings = new List<JObject>();

            var records = input.Records;
            var code = records.Where(r => IsCode((string)r["type"])).ToList();
            var dbs = records.Where(r => (string)r["type"] == "GlobalDB").ToList();
            // Parsed readers/writers are only complete when no block is STL/GRAPH or
            // rendered lossy. Heuristics are confidence-labelled off that instead of staying silent.
            bool lossy = code.Any(r => {
                string lang = ((string)r["raw_language"] ?? "").ToUpperInvariant();
                return lang == "STL" || lang == "GRAPH" || (string)r["fidelity"] == "lossy"; });

            // ---------------------------------------------------------------
            // Cross-block symbol facts
            // ---------------------------------------------------------------
            var writerBlocks = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            var readSyms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var writeSyms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (JObject r in code)
            {
                string blk = (string)r["name"];
                foreach (string w in Syms(r["writes"]))
                {
                    // Every symbol in a block's writes[] counts as written, whichever block writes
                    // it; writerBlocks also records which block did, so check 1 can count distinct
                    // writers.
                    writeSyms.Add(w);
                    // A block that writes the same symbol twice appears once in its set, because
                    // the set holds block names rather than write sites.
                    if (!writerBlocks.TryGetValue(w, out var set))
                        writerBlocks[w] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    set.Add(blk);
                }
                foreach (string rd in Syms(r["reads"])) readSyms.Add(rd);
                // A call site's actual parameters are both read (Input/InOut) and written
                // (Output/InOut) — credit them so a value handed to a callee counts as handled.
                foreach (JObject cs in CallSites(r))
                    foreach (JObject p in (cs["params"] as JArray ?? new JArray()).OfType<JObject>())
                    {
                        string actual = Norm((string)p["actual"]);
                        if (actual == null) continue;
                        string sect = (string)p["section"];
                        // A parameter with no section is credited as both written and read, so an
                        // unknown direction never yields a never-written or never-read finding.
                        if (sect == "Output" || sect == "InOut" || sect == null) writeSyms.Add(actual);
                        // Input and InOut actuals count as reads; only Output is excluded.
                        if (sect != "Output") readSyms.Add(actual);
                    }
            }

            // HMI tag names and connections, both sides (a tag may be named after its PLC tag).
            var hmiNames = new HashSet<string>(input.HmiTags.SelectMany(t => new[] { (string)t["name"], (string)t["plc_tag"] })
                .Where(x => !string.IsNullOrEmpty(x)), StringComparer.OrdinalIgnoreCase);

            // ---------------------------------------------------------------
            // Checks
            // ---------------------------------------------------------------

            // 1 — one symbol, several writers
            foreach (var kv in writerBlocks.Where(k => k.Value.Count > 1))
                findings.Add(F("multiple-writers", kv.Key, null, "warning",
                    $"{kv.Key} is written in {kv.Value.Count} blocks: {string.Join(", ", kv.Value.OrderBy(x => x))}.",
                    $"writes[] of {string.Join(", ", kv.Value.OrderBy(x => x))}"));

            // 2/3 — struct members declared but not provably either way.
            //
            // "Nothing writes it" is always an approximation: the parser captures
            // assignment left-hand sides only (a write reached through a call site's
            // actual output is credited too), so a buffer handed by pointer to another
            // block shows here as never-written. That is still worth listing, but it is
            // `info`, not a defect.
            foreach (JObject db in dbs)
            {
                string dbName = (string)db["name"];
                foreach (var kv in ProjectDiff.MemberMap(db))
                {
                    // Structs and arrays are skipped and only leaves are judged, because a writer
                    // may target only part of the aggregate. Touched still matches a whole-struct
                    // write against each leaf.
                    if (kv.Value["members"] != null || HasChildren(db, kv.Key)) continue;   // structs/arrays: a writer may target only part
                    // MemberMap keys carry a leading segment that is dropped here. For example,
                    // the key "x.Motor.Speed" in DB_Line becomes "DB_Line.Motor.Speed".
                    string path = dbName + "." + kv.Key.Substring(kv.Key.IndexOf('.') + 1);
                    string memberName = path.Substring(path.LastIndexOf('.') + 1);
                    // An HMI tag named after either the bare leaf or the full path counts as a
                    // consumer. The bare leaf can collide with same-named members of other DBs,
                    // which suppresses findings rather than adding them.
                    bool hmi = hmiNames.Contains(memberName) || hmiNames.Contains(path);
                    bool written = Touched(writeSyms, path);
                    bool read = Touched(readSyms, path);
                    // A member that is read but never written is a warning, because something
                    // depends on a value nothing sets. A member that is neither read nor written
                    // is only info.
                    if (!written && !hmi)
                        findings.Add(F("declared-never-written", dbName, path, read ? "warning" : "info",
                            path + " is declared but nothing writes it" + (read ? " — yet it is read" : "") + ".",
                            "no writes[] entry, no output/in-out binding, no HMI tag of that name",
                            lossy ? "low (project has STL/GRAPH/lossy blocks whose writes are not recorded)" : "medium"));
                    // Written members are checked independently of check 2, so a member is
                    // reported by at most one of the two rules because `written` differs.
                    if (written && !read && !hmi)
                        findings.Add(F("written-never-read", dbName, path, "info",
                            path + " is written but never read (no PLC read, no HMI tag of that name).",
                            "writes[] only", lossy ? "low" : "medium"));
                }
            }

            // 4 — call sites that leave an FB/FC input unwired
            var blockRec = records.GroupBy(r => (string)r["name"], StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            foreach (JObject caller in code)
            foreach (JObject cs in CallSites(caller))
            {
                string target = (string)cs["target"];
                var supplied = (cs["params"] as JArray ?? new JArray()).OfType<JObject>().ToList();
                // An input counts as bound only when its actual is present and not JSON null.
                // Listing a parameter name with no value still reports it as unwired.
                var bound = new HashSet<string>(supplied.Where(p => p["actual"] != null && p["actual"].Type != JTokenType.Null)
                    .Select(p => (string)p["name"]), StringComparer.OrdinalIgnoreCase);
                // Inputs to check: those named at the call site, plus the callee's declared
                // Input members where the callee is known.
                var inputs = new HashSet<string>(supplied.Where(p => (string)p["section"] == "Input")
                    .Select(p => (string)p["name"]), StringComparer.OrdinalIgnoreCase);
                // When the callee is not in the index, only the inputs named at the call site are
                // checked, so an unknown callee's omitted inputs go unreported.
                if (blockRec.TryGetValue(target ?? "", out JObject def))
                {
                    // The definition's declared Input members are the reference contract — a
                    // missing one is the reported defect.
                    foreach (JObject sec in (def["interface"] as JArray ?? new JArray()).OfType<JObject>()
                        .Where(s => (string)s["section"] == "Input"))
                        foreach (JObject m in (sec["members"] as JArray ?? new JArray()).OfType<JObject>())
                            inputs.Add((string)m["name"]);
                }
                // A parameter that is both named and declared appears once, because inputs is a
                // case-insensitive set.
                foreach (string missing in inputs.Where(i => !bound.Contains(i)))
                    findings.Add(F("unwired-fb-input", (string)caller["name"],
                        target + "." + missing, "warning",
                        $"{(string)caller["name"]} calls {target}" + ((string)cs["instance"] != null ? $" ({(string)cs["instance"]})" : "")
                            + $" without wiring input {missing} — it reads FALSE/0 forever.",
                        $"call_sites[] of {(string)caller["name"]}"));
            }

            // 7 — POKE/PEEK/BLKMOV with a literal DB number or byte offset
            var poke = new Regex(@"\b(POKE|PEEK|POKE_BOOL|PEEK_BOOL|POKE_BLK|PEEK_WORD|PEEK_DWORD|BLKMOV|UBLKMOV)\s*\((?<args>[^;]*?)\)\s*;",
                RegexOptions.IgnoreCase);
            // Matches a named parameter assigned a decimal or 16# literal, or any P#DB pointer
            // literal. A symbolic argument such as dbNumber := DB_NO does not match.
            var literal = new Regex(@"(dbNumber|byteOffset|bitOffset|srcBlock|dstBlock)\s*:=\s*(16#)?\d+|P#DB\d+", RegexOptions.IgnoreCase);
            foreach (JObject r in code)
                foreach (var net in Networks(r))
                    foreach (Match m in poke.Matches(StripComments(net.Text)))
                        if (literal.IsMatch(m.Groups["args"].Value))
                            findings.Add(F("literal-db-offset", (string)r["name"], "nw" + net.Index + ":" + m.Groups[1].Value.ToUpperInvariant() + ":" + Short(m.Value), "warning",
                                $"{(string)r["name"]} network {net.Index}: {m.Groups[1].Value.ToUpperInvariant()} with a literal DB number/offset breaks silently when the DB layout changes.",
                                Short(m.Value)));

            // 8/9 — Retain hygiene in DBs
            var command = new Regex(@"(hmi|cmd|command|process|comm|io)", RegexOptions.IgnoreCase);
            foreach (JObject db in dbs)
            {
                var leaves = ProjectDiff.MemberMap(db).Where(kv => !HasChildren(db, kv.Key)).ToList();
                var retains = leaves.Where(kv => string.Equals((string)kv.Value["remanence"], "Retain", StringComparison.OrdinalIgnoreCase)).ToList();
                // Members without a remanence attribute are neither retain nor volatile, so a DB
                // that declares only Retain members never counts as mixed.
                var volatiles = leaves.Where(kv => kv.Value["remanence"] != null && !string.Equals((string)kv.Value["remanence"], "Retain", StringComparison.OrdinalIgnoreCase)).ToList();
                string dbName = (string)db["name"];
                if (retains.Count > 0 && command.IsMatch(dbName))
                    findings.Add(F("retain-on-volatile-db", dbName, null, "warning",
                        $"{dbName} looks like a command/HMI/process DB but {retains.Count} member(s) are Retain (e.g. {retains[0].Key}) — a stale command survives a power cycle.",
                        "remanence=Retain"));
                if (retains.Count > 0 && volatiles.Count > 0)
                    findings.Add(F("mixed-lifetimes", dbName, null, "info",
                        $"{dbName} mixes {retains.Count} retain and {volatiles.Count} non-retain member(s); split settings (retain) from state (non-retain).",
                        $"e.g. {retains[0].Key} Retain, {volatiles[0].Key} NonRetain"));
            }

            // 5 — external HMI tags: matches nothing by name
            var plcNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (JObject r in records)
            {
                // A record with no name adds the empty string; HMI tags reaching the check below
                // need a non-empty connection, not a non-empty name.
                plcNames.Add((string)r["name"] ?? "");
                foreach (var kv in ProjectDiff.MemberMap(r))
                {
                    string leaf = kv.Key.Substring(kv.Key.LastIndexOf('.') + 1);
                    plcNames.Add(leaf);
                    // Every member is registered both as a bare leaf and as Block.path, so an HMI
                    // tag matches on either form, as in check 2.
                    plcNames.Add((string)r["name"] + "." + kv.Key.Substring(kv.Key.IndexOf('.') + 1));
                }
                foreach (JObject t in (r["tags"] as JArray ?? new JArray()).OfType<JObject>()) plcNames.Add((string)t["name"] ?? "");
                foreach (JObject c in (r["constants"] as JArray ?? new JArray()).OfType<JObject>()) plcNames.Add((string)c["name"] ?? "");
            }
            // Only tags with a connection are external. Internal HMI tags have no PLC counterpart
            // and are never checked.
            foreach (JObject t in input.HmiTags.Where(t => !string.IsNullOrEmpty((string)t["connection"])))
            {
                string tag = (string)t["name"];
                string link = (string)t["plc_tag"];
                if (plcNames.Contains(tag)) continue;
                // The plc_tag link also matches on its last segment alone, so "DB_X.Speed" is
                // accepted if any block has a member named Speed.
                if (link != null && (plcNames.Contains(link) || plcNames.Contains(link.Substring(link.LastIndexOf('.') + 1)))) continue;
                findings.Add(F("hmi-tag-no-plc-match", (string)t["device"] ?? "HMI", tag, "info",
                    $"HMI tag {tag} ({(string)t["connection"]}) matches no PLC symbol by name — check its PLC link in TIA (the export does not carry it).",
                    "matched by name only", "low (heuristic)"));
            }

            // ---------------------------------------------------------------
            // Base-profile checks beyond cross-block symbol facts
            // ---------------------------------------------------------------

            // Lossy LAD/FBD renderings: the cached SCL is knowingly incomplete, so a
            // finding from these blocks is not proof the logic is broken — say so
            // instead of letting the reader trust the cache.
            foreach (JObject r in code.Where(r => (string)r["fidelity"] == "lossy"))
                findings.Add(F("lossy-rendering", (string)r["name"], null, "info",
                    $"{(string)r["name"]} renders lossy from LAD/FBD — read the logic in TIA before judging or editing it.",
                    "fidelity=lossy"));

            // Standard-layout DB: Unused_NN must equal the computed Modbus bit.
            foreach (JObject d in dbs.Where(d => string.Equals((string)d["header"]?["MemoryLayout"], "Standard", StringComparison.OrdinalIgnoreCase)))
                foreach (var (path, declared, position, computed) in ModbusMap.Mismatches(d))
                    findings.Add(F("modbus-bit-mismatch", (string)d["name"], path, "error",
                        $"{(string)d["name"]}.{path}: name says bit {declared}, the Standard layout puts it at register {computed} bit {position}.",
                        "computed from declaration order (S7 Standard layout, high byte first)"));

            // ---------------------------------------------------------------
            // `style` profile: deliberate house-style rules
            // ---------------------------------------------------------------
            if (style) StyleRules(code, records, findings);

            return findings;
        }

        // House-style rules over one project's extracted records.
        // `recs` are the extracted records (code blocks + UDTs + DBs), `code` the code blocks.
        static void StyleRules(List<JObject> code, List<JObject> recs, List<JObject> f)
        {
            // Accepted prefixes per block type; instance DBs may use IDB_ or DB_.
            var prefix = new Dictionary<string, string[]>
            {
                ["FB"] = new[] { "FB_" },
                ["FC"] = new[] { "FC_" },
                ["GlobalDB"] = new[] { "DB_" },
                ["InstanceDB"] = new[] { "IDB_", "DB_" },
                ["PlcStruct"] = new[] { "UDT_" },
                ["UDT"] = new[] { "UDT_" },
            };
            // Accepts PascalCase segments joined by underscores, for example "Motor_Speed2";
            // "motorSpeed" and "_Temp" fail.
            var pascal = new Regex(@"^[A-Z][A-Za-z0-9]*(_[A-Za-z0-9]+)*$");

            foreach (JObject r in recs)
            {
                string type = (string)r["type"];
                string name = (string)r["name"] ?? "";
                // Types outside the table, such as OB, get no prefix check. A name must have an
                // uppercase letter right after the prefix, so "FB_" alone or "FB_pump" fails.
                if (prefix.TryGetValue(type ?? "", out string[] ok) &&
                    !ok.Any(p => name.StartsWith(p, StringComparison.Ordinal) && name.Length > p.Length && char.IsUpper(name[p.Length])))
                    f.Add(F("style-prefix", name, "block", "info",
                        $"{type} {name} should start with {string.Join("/", ok)} + a PascalCase noun (e.g. FB_Pump, FC_Alarms, DB_Settings).",
                        "naming convention §1"));

                // Interface members must be PascalCase.
                if (type == "FB" || type == "FC")
                    foreach (JObject sec in (r["interface"] as JArray ?? new JArray()).OfType<JObject>())
                    {
                        string section = (string)sec["section"] ?? "";
                        // Constant and Return sections are not checked for casing.
                        if (section != "Input" && section != "Output" && section != "InOut" && section != "Temp" && section != "Static") continue;
                        foreach (JObject m in (sec["members"] as JArray ?? new JArray()).OfType<JObject>())
                        {
                            string mn = (string)m["name"] ?? "";
                            if (!pascal.IsMatch(mn))
                                f.Add(F("style-prefix", name, section + "." + mn, "info",
                                    $"{name}: {section} member {mn} should be PascalCase without a prefix.",
                                    "naming convention §2"));
                        }
                    }
            }

            foreach (JObject r in code)
            {
                string name = (string)r["name"];

                // VERSION 0.1 means the block was never bumped; OBs are exempt.
                if ((string)r["type"] != "OB" && (string)r["header"]?["HeaderVersion"] == "0.1")
                    f.Add(F("style-version-0.1", name, null, "info",
                        $"{name} is still at VERSION 0.1 — bump VERSION and HeaderVersion when the block is finished.",
                        "HeaderVersion=0.1"));

                // §6 — %I/%Q are touched only in FC_Inputs/FC_Outputs.
                if (!IsIoLayer(name))
                {
                    // Literal absolute addresses such as %I0.0 or %QW4, found after comments and
                    // string literals are removed.
                    var io = Networks(r).Where(n => Regex.IsMatch(StripComments(n.Text), @"%[IQ][XBWD]?\d", RegexOptions.IgnoreCase)).Select(n => n.Index).ToList();
                    // Symbolic access counts too: a read or write of a tag declared at an %I/%Q
                    // address is a direct I/O touch even without a % literal in the text.
                    var touch = IoTags(recs);
                    var vars = Syms(r["reads"]).Concat(Syms(r["writes"])).Where(touch.Contains).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    if (io.Count > 0 || vars.Count > 0)
                        f.Add(F("style-io-outside-io-layer", name, null, "warning",
                            $"{name} touches %I/%Q directly ({string.Join(", ", vars.Take(5).Concat(io.Select(i => "network " + i)))}) — only FC_Inputs/FC_Outputs may.",
                            "naming convention §6"));
                }

                // §4 — untitled networks.
                var blank = (r["networks"] as JArray ?? new JArray()).OfType<JObject>()
                    .Where(n => string.IsNullOrWhiteSpace((string)n["title"])).Select(n => (int?)n["index"] ?? 0).ToList();
                var lang = ((string)r["raw_language"] ?? "").ToUpperInvariant();
                // A block with no untitled networks is skipped before the language test.
                if (blank.Count == 0) continue;
                // Graphical and STL bodies always count; other bodies only when they
                // hold more than one network.
                if (lang != "LAD" && lang != "FBD" && lang != "STL")
                    if ((r["networks"] as JArray)?.Count <= 1) continue;
                f.Add(F("style-untitled-network", name, null, "info",
                    $"{name}: {blank.Count} untitled network(s) ({string.Join(", ", blank.Take(10))}).",
                    "network title empty"));
            }
        }

        // Names of tags declared at an %I/%Q address.
        static HashSet<string> IoTags(List<JObject> recs)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (JObject r in recs)
                foreach (JObject t in (r["tags"] as JArray ?? new JArray()).OfType<JObject>())
                    if (Regex.IsMatch((string)t["address"] ?? "", @"^%[IQ]", RegexOptions.IgnoreCase)) set.Add((string)t["name"]);
            return set;
        }

        // Removes (* *) and // comments, then collapses 'string' literals, so a quote
        // inside a comment cannot swallow the rest of the text.
        internal static string StripComments(string scl)
        {
            // Block comments go first and span lines; the // pass would otherwise cut a "(* ... //
            // ... *)" comment in half.
            scl = Regex.Replace(scl ?? "", @"\(\*.*?\*\)", " ", RegexOptions.Singleline);
            scl = Regex.Replace(scl, @"//[^\n]*", " ");
            // String contents are blanked but the quotes are kept, so "'a;b)'" cannot end a POKE
            // argument match or look like an address.
            return Regex.Replace(scl, @"'[^'\n]*'", "''");
        }

        static bool IsCode(string type) { return type == "FB" || type == "FC" || type == "OB"; }

        static IEnumerable<JObject> CallSites(JObject r)
        {
            return (r["networks"] as JArray ?? new JArray()).OfType<JObject>()
                .SelectMany(n => (n["call_sites"] as JArray ?? new JArray()).OfType<JObject>());
        }

        static IEnumerable<(int Index, string Text)> Networks(JObject r)
        {
            return (r["networks"] as JArray ?? new JArray()).OfType<JObject>()
                .Select(n => ((int?)n["index"] ?? 0, (string)n["scl"] ?? ""));
        }

        // Normalized symbol list.
        static IEnumerable<string> Syms(JToken arr)
        {
            return (arr as JArray ?? new JArray()).Select(x => Norm((string)x)).Where(x => x != null);
        }

        internal static string Norm(string s)
        {
            // Returns null for anything that is not a trackable global symbol: blanks, #locals,
            // numeric, boolean, time and hex constants, and string literals.
            if (string.IsNullOrWhiteSpace(s)) return null;
            // Quotes are stripped so that "\"DB\".x" and "DB.x" normalize to the same key.
            s = s.Trim().Replace("\"", "");
            if (s.StartsWith("#")) return null;
            if (Regex.IsMatch(s, @"^[\d.+\-]|^(TRUE|FALSE)$|^T#|^16#|^'", RegexOptions.IgnoreCase)) return null;  // constant
            // Every subscript collapses to [*], so "a[1]" and "a[i]" count as the same symbol.
            // Writes to different elements look like multiple writers of one array.
            s = Regex.Replace(s, @"\[[^\]]*\]", "[*]");                               // array subscripts normalized
            s = Regex.Replace(s, @"\.%X\d+$", "");                                    // bit access stripped
            return s;
        }

        // A write to DB.S covers DB.S.F (whole-struct write) and vice-versa.
        static bool Touched(HashSet<string> set, string path)
        {
            // The [*] markers are then dropped from both sides, so "DB.Arr[*].F" compares as
            // "DB.Arr.F" against the member path.
            string p = Regex.Replace(path, @"\[[^\]]*\]", "[*]").Replace("[*]", "");
            foreach (string w in set)
            {
                string x = w.Replace("[*]", "");
                if (x.Equals(p, StringComparison.OrdinalIgnoreCase)) return true;
                // Prefix tests need a dot boundary, so "DB.Speed" does not cover "DB.SpeedMax".
                if (p.StartsWith(x + ".", StringComparison.OrdinalIgnoreCase)) return true;
                if (x.StartsWith(p + ".", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        static bool HasChildren(JObject block, string path)
        {
            // Calls MemberMap again per member, which is quadratic in the DB size.
            return ProjectDiff.MemberMap(block).Keys.Any(k => k.StartsWith(path + ".", StringComparison.OrdinalIgnoreCase));
        }

        static string Short(string s)
        {
            s = Regex.Replace(s ?? "", @"\s+", " ").Trim();
            // Keeps 87 characters plus an ellipsis, so the output is 88 long. For example, a
            // 120-character call becomes its first 87 characters followed by "…".
            return s.Length <= 90 ? s : s.Substring(0, 87) + "…";
        }

        static JObject F(string rule, string subject, string key, string severity, string message, string evidence, string confidence = null)
        {
            // Throws if the rule id is not in Rules, so every new check must first register its
            // rule.
            var def = Rules.First(x => x.Id == rule);
            var f = new JObject
            {
                ["fingerprint"] = FindingsStore.Fingerprint(rule, subject, key),
                ["rule"] = rule,
                ["subject"] = subject,
                ["key"] = key,
                ["severity"] = severity,
                ["message"] = message,
                ["evidence"] = evidence,
            };
            if (def.Kb != null) f["kb"] = def.Kb;
            if (confidence != null) f["confidence"] = confidence;
            return f;
        }

        public static string Render(List<JObject> findings, FindingsStore store, (int Added, int Reopened, int ClosedOut) merge, string profile)
        {
            var sb = new StringBuilder();
            // Without a store every finding is open. With one, a finding shows only when its
            // stored verdict is "open"; a fingerprint that is not found in the store yields null
            // and is hidden.
            var open = findings.Where(x => store == null || (string)store.Find((string)x["fingerprint"])?["verdict"] == "open").ToList();
            sb.AppendLine($"AUDIT ({profile}): {findings.Count} finding(s); {open.Count} open"
                + (store != null ? $" — {merge.Added} new, {merge.Reopened} reopened, {merge.ClosedOut} fixed since the last audit; verdicts kept in findings.json." : "."));
            foreach (var g in open.GroupBy(x => (string)x["rule"])
                .OrderBy(g => SevRank(g.First())).ThenBy(g => g.Key))
            {
                var rule = Rules.First(r => r.Id == g.Key);
                sb.AppendLine().AppendLine($"[{g.Key}] {rule.Title} — {g.Count()}" + (rule.Kb != null ? $"  ({rule.Kb})" : ""));
                // At most 15 findings per rule are printed; the full list stays in findings.json.
                foreach (JObject f in g.Take(15))
                    sb.AppendLine($"  {(string)f["fingerprint"]} {((string)f["severity"]).ToUpperInvariant(),-7} {(string)f["message"]}"
                        + ((string)f["confidence"] != null ? $" [confidence {(string)f["confidence"]}]" : ""));
                if (g.Count() > 15) sb.AppendLine($"  … {g.Count() - 15} more (findings.json)");
            }
            // Hidden counts every finding not shown as open, including any whose fingerprint the
            // store does not know.
            int hidden = findings.Count - open.Count;
            if (hidden > 0) sb.AppendLine().AppendLine($"{hidden} finding(s) hidden: a verdict was already given (accepted / false_positive / wont_fix).");
            sb.AppendLine().AppendLine("Give a verdict with finding_verdict fingerprint=<id> verdict=accepted|false_positive|wont_fix.");
            return sb.ToString();
        }

        /// <summary>
        /// Ranks error before warning before anything else.
        /// </summary>
        static int SevRank(JObject x) { return (string)x["severity"] == "error" ? 0 : (string)x["severity"] == "warning" ? 1 : 2; }

        // True for the I/O-layer blocks — the only blocks allowed to touch %I/%Q.
        static bool IsIoLayer(string name)
        {
            // Bare "Inputs" and "Outputs" are accepted as well, so a project without the FC_
            // prefix is not reported for its own I/O layer.
            foreach (string n in new[] { "FC_Inputs", "FC_Outputs", "Inputs", "Outputs" })
                if (string.Equals(name, n, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
