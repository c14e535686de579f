/*
 * Answers the find_tool call by reading query, toolset and limit from the call arguments, keeping
 * the catalog tools that pass the toolset filter, scoring each one against the query words, and
 * writing the best hits as a single text block. Each hit shows a usage line, the description's
 * first sentence, a capability status other than proven, its toolsets and whether this session
 * lists it. Toolset and listing output depend on the ToolsetsOf and IsListed delegates and are
 * skipped when those are null. The rest of the file holds JSON-RPC and MCP result builders,
 * input-schema helpers, a license fallback and the schema definitions of the live tools that drive
 * the real project.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Analysis;
using JalroLin.Core.Capabilities;
using JalroLin.Licensing;
using JalroLin.Verbs;

namespace Torvenex.Verbs
{
    /// <summary>
    /// `torvenex-agent mcp` — a Model Context Protocol server so any MCP host (Claude Desktop, Codex,
    /// a web UI) can drive the agent with structured tool calls instead of parsing CLI text.
    /// </summary>
    public sealed partial class McpVerb : IVerb
    {
        // ---------- find_tool: keyword discovery over this session's catalog ----------

        /// <summary>Answers find_tool by query words or toolset over the full catalog, tools not
        /// listed in this session included.</summary>
        private JObject DiscoveryCallTool(string name, JObject a)
        {
            // Any other tool name returns null rather than an error, so the caller can offer the
            // call to its other handlers.
            if (name != "find_tool") return null;
            string query = ((string)a["query"] ?? "").Trim();
            string toolset = ((string)a["toolset"] ?? "").Trim().ToLowerInvariant();
            // The limit defaults to 8 and is clamped to 1..60, so 0 becomes 1 and 100 becomes 60.
            int limit = Math.Max(1, Math.Min(60, (int?)a["limit"] ?? 8));
            // Either argument is enough on its own; only a call with both empty is refused.
            if (query.Length == 0 && toolset.Length == 0) return Text("find_tool needs query (what you want to do, or a tool name) or toolset.", true);
            // A null ToolsetsOf means this server has no toolsets, so a toolset filter cannot be
            // answered.
            if (toolset.Length > 0 && ToolsetsOf == null)
                return Text("Toolsets are a torvenex-agent feature; this server lists every tool. Search with query instead.", true);
            // find_tool is left out of its own results, so the catalog count in the reply covers
            // only the other tools.
            var catalog = DiscoveryCatalog().OfType<JObject>().Where(t => (string)t["name"] != "find_tool").ToList();
            // A toolset counts as known only if at least one catalog tool belongs to it; a null
            // toolset array from ToolsetsOf is treated as empty.
            if (toolset.Length > 0 &&
                !catalog.Any(t => Array.IndexOf(ToolsetsOf((string)t["name"]) ?? new string[0], toolset) >= 0))
                return Text("Unknown toolset '" + toolset + "'. Toolsets: explore, generate, commission, admin.", true);
            // Splitting on '_', '-' and '.' breaks a pasted tool name such as export_project into
            // export and project. Stop words are dropped, then the rest are lowercased and
            // deduplicated, so 'Export export' scores once.
            var words = query.Split(new[] { ' ', '\t', ',', ';', '/', '-', '_', '.', '?', '!', '\'', '"' },
                        StringSplitOptions.RemoveEmptyEntries).Where(w => !StopWords.Contains(w))
                     .Select(w => w.ToLowerInvariant()).Distinct().ToList();
            var hits = new List<(JObject tool, int score)>();
            foreach (var t in catalog)
            {
                string toolName = (string)t["name"];
                if (toolset.Length > 0 && Array.IndexOf(ToolsetsOf(toolName) ?? new string[0], toolset) < 0) continue;
                // With only a toolset given, every member scores 1, so the ordering below falls
                // back to the name.
                int score = query.Length == 0 ? 1 : DiscoveryScore(toolName, (string)t["description"] ?? "", query, words);
                // Tools scoring zero are dropped; the reported match count includes hits past the
                // limit.
                if (score > 0) hits.Add((t, score));
            }
            // Ties are broken by ordinal name order, which keeps the output stable from call to
            // call.
            var top = hits.OrderByDescending(h => h.score).ThenBy(h => (string)h.tool["name"], StringComparer.Ordinal).Take(limit).ToList();
            var sb = new StringBuilder();
            string target = query.Length > 0 ? "'" + query + "'" : "toolset " + toolset;
            // With query 'export' and toolset explore the heading reads: find_tool 'export' in
            // toolset explore:
            sb.Append($"find_tool {target}{(query.Length > 0 && toolset.Length > 0 ? " in toolset " + toolset : "")}: ");
            sb.AppendLine(hits.Count == 0 ? $"no match among {catalog.Count} tools."
                                          : $"{top.Count} of {hits.Count} match(es) among {catalog.Count} tools.");
            // This line is added only when the session filters its tool list; unlisted tools can
            // still be called by name.
            if (IsListed != null)
                sb.AppendLine($"This session lists toolset '{ActiveToolset ?? "all"}'. Every tool below can be called directly, listed or not.");
            // The registry may be null, and then no status tags are printed.
            var statusReg = CapabilityRegistry.Current;
            foreach (var h in top)
            {
                var t = h.tool;
                string tname = (string)t["name"];
                sb.Append("- ").Append(UsageLine(t)).Append(" — ").Append(FirstSentence((string)t["description"]));
                string status = statusReg?.StatusForTool(tname);
                // A proven status, or no status at all, adds nothing, so only the exceptions show
                // in brackets.
                if (status != null && status != "proven") sb.Append(" [").Append(status).Append(']');
                var sets = ToolsetsOf?.Invoke(tname);
                // An empty toolset array is shown as 'all only', meaning the tool sits in no named
                // toolset.
                if (sets != null) sb.Append(" {").Append(sets.Length > 0 ? string.Join(", ", sets) : "all only").Append('}');
                if (IsListed != null && !IsListed(tname)) sb.Append(" (not listed in this session)");
                sb.AppendLine();
            }
            if (hits.Count == 0) sb.AppendLine("Try other words (e.g. 'compile', 'export', 'HMI screen', 'backup') or list a toolset: find_tool toolset=commission.");
            // The last AppendLine leaves a trailing line break, which is trimmed here.
            return Text(sb.ToString().TrimEnd('\n', '\r'));
        }

        /// <summary>Name matches dominate descriptions; query words are stemmed so 'importing'
        /// also finds import / imported. The whole query, with spaces as underscores, counts once
        /// more as a phrase.</summary>
        internal static int DiscoveryScore(string name, string description, string query, IReadOnlyList<string> words)
        {
            // Spaces become underscores so a phrase such as 'import block' can match the name
            // import_block exactly (+1000) or as a substring of at least 3 characters (+200). Each
            // word then adds 20 if its stem is in the name, or 5 if it is only in the description.
            // For example, 'import block' against import_block scores 1000 + 20 + 20 = 1040.
            // Against hmi_import_tags it scores 20 for import, plus 5 if the description mentions
            // block.
            string phrase = query.Trim().ToLowerInvariant().Replace(' ', '_');
            int score = 0;
            if (name.Equals(phrase, StringComparison.OrdinalIgnoreCase)) score += 1000;
            else if (phrase.Length >= 3 && name.IndexOf(phrase, StringComparison.OrdinalIgnoreCase) >= 0) score += 200;
            foreach (string w in words)
            {
                string stem = Stem(w);
                if (name.IndexOf(stem, StringComparison.OrdinalIgnoreCase) >= 0) score += 20;
                else if (description.IndexOf(stem, StringComparison.OrdinalIgnoreCase) >= 0) score += 5;
            }
            return score;
        }

        /// <summary>
        /// At most one suffix is removed, and the first matching rule wins: 'importing' gives
        /// 'import', 'imported' gives 'import', 'tags' gives 'tag'. 'class' keeps its double s, and
        /// words of 3 letters or fewer stay unchanged.
        /// </summary>
        private static string Stem(string w)
        {
            if (w.Length > 5 && w.EndsWith("ing", StringComparison.Ordinal)) return w.Substring(0, w.Length - 3);
            if (w.Length > 4 && w.EndsWith("ed", StringComparison.Ordinal))  return w.Substring(0, w.Length - 2);
            if (w.Length > 3 && w.EndsWith("s", StringComparison.Ordinal) && !w.EndsWith("ss", StringComparison.Ordinal))
                return w.Substring(0, w.Length - 1);
            return w;
        }

        /// <summary>'name(arg, arg?, more…)' — required bare, optional with ?, and the common keys the
        /// session already knows (project, block, …) suppressed so the line stays call-sized, not a schema.</summary>
        internal static string UsageLine(JObject tool)
        {
            // A tool with no inputSchema or no properties gets an empty argument list, e.g.
            // tia_status().
            var props = (tool["inputSchema"] as JObject)?["properties"] as JObject;
            var shown = props?.Properties().Select(p => p.Name).Where(p => Array.IndexOf(CommonProperties, p) < 0)
                            .ToList() ?? new List<string>();
            var required = new HashSet<string>(((tool["inputSchema"] as JObject)?["required"] as JArray)?.Select(x => (string)x) ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            // Required arguments come first in schema order, then the optional ones, each marked
            // with '?'.
            var args = shown.Where(required.Contains).Concat(shown.Where(p => !required.Contains(p)).Select(p => p + "?")).ToList();
            var head = args.Take(7).ToList();
            // At most 7 arguments are printed, and '…' marks that more were cut, so 9 arguments
            // show as 7 plus '…'.
            if (args.Count > head.Count) head.Add("…");
            return (string)tool["name"] + "(" + string.Join(", ", head) + ")";
        }

        private static string FirstSentence(string d)
        {
            // Line breaks are flattened first so the ". " search also finds sentence ends that
            // fall at a line break.
            d = (d ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            int end = d.IndexOf(". ", StringComparison.Ordinal);
            // end > 0 keeps the period; a description with no ". " is kept whole.
            if (end > 0) d = d.Substring(0, end + 1);
            // Longer text is cut to 177 characters, trailing spaces are trimmed and '…' is
            // appended, so the result never exceeds 178 characters.
            return d.Length <= 180 ? d : d.Substring(0, 177).TrimEnd() + "…";
        }

        /// <summary>
        /// Builds the structured payload of a tag lookup: one object per site with block, network
        /// and confidence, plus the blind-spot counts. text_mentions is reduced to a count rather
        /// than listed.
        /// </summary>
        private static JObject TagStructured(string symbol, string direction, bool exact,
                                             IReadOnlyList<TorvenexIndex.TagSite> sites, TorvenexIndex.BlindSpotReport spots) =>
            new JObject
            {
                ["symbol"] = symbol,
                ["direction"] = direction,
                ["exact"] = exact,
                ["sites"] = new JArray(sites.Select(s => new JObject { ["block_id"] = s.BlockId, ["block"] = s.BlockName,
                    ["network"] = s.Network, ["confidence"] = s.Confidence })),
                ["blind_spots"] = new JObject { ["stl"] = spots.Stl, ["graph"] = spots.Graph, ["lossy"] = spots.Lossy,
                    ["protected"] = spots.Protected, ["other_unreadable"] = spots.OtherUnreadable,
                    ["text_mentions"] = spots.TextMentions.Count },
            };

        /// <summary>
        /// Ok and Error build JSON-RPC 2.0 envelopes that echo the request id, carrying either a
        /// result or a code/message error.
        /// </summary>
        private static JObject Ok(JToken id, JObject result) => new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result };
        private static JObject Error(JToken id, int code, string message) =>
            new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = new JObject { ["code"] = code, ["message"] = message } };
        /// <summary>
        /// Builds an MCP tool result with one text content item; isError is written only when true,
        /// so successful results omit the key.
        /// </summary>
        private static JObject Text(string body, bool isError = false)
        {
            var r = new JObject { ["content"] = new JArray { new JObject { ["type"] = "text", ["text"] = body } } };
            if (isError) r["isError"] = true;
            return r;
        }
        /// <summary>
        /// additionalProperties is false, so the schema declares no arguments beyond the listed
        /// ones. The required array is left out entirely when no names are given.
        /// </summary>
        private static JObject Tool(string name, string description, JObject properties, params string[] required)
        {
            var schema = new JObject { ["type"] = "object", ["properties"] = properties, ["additionalProperties"] = false };
            if (required != null && required.Length > 0) schema["required"] = new JArray(required.Cast<object>().ToArray());
            return new JObject { ["name"] = name, ["description"] = description, ["inputSchema"] = schema };
        }
        /// <summary>
        /// Each property carries only a type and a description; a repeated key replaces the earlier
        /// entry.
        /// </summary>
        private static JObject Props(params (string key, string type, string description)[] items)
        {
            var p = new JObject();
            foreach (var it in items) p[it.key] = new JObject { ["type"] = it.type, ["description"] = it.description };
            return p;
        }
        /// <summary>
        /// Eq and Has are case-insensitive and return false when either side is null, instead of
        /// throwing.
        /// </summary>
        private static bool Eq(string a, string b) => a != null && b != null && a.Equals(b, StringComparison.OrdinalIgnoreCase);
        private static bool Has(string a, string b) => a != null && b != null && a.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0;

        // ---------- verb-only tools not backed by a core capability ----------

        /// <summary>Injectable runner (argv, optional stdin) → (exit code, stdout+stderr combined) for
        /// `torvenex-check` multi-call routing, so tests pin the argv without spawning the PATH binary.</summary>
        internal System.Func<string[], JToken, (int code, string output)> LiveRunner { get; set; }

        private static LicenseStatus DefaultLicense()
        {
            // A test override, when set, replaces the real evaluation entirely.
            if (DefaultLicenseOverride != null) return DefaultLicenseOverride();
            try { return new LicenseManager().Evaluate(); }
            catch (Exception e) { return new LicenseStatus { Mode = LicenseMode.Unlicensed, Message = "License check failed: " + e.Message }; }
        }

        /// <summary>
        /// Adds the plc and hmi selectors to the given object and returns that same object, so
        /// schema helpers can be nested.
        /// </summary>
        private static JObject WithTargets(JObject props)
        {
            props["plc"] = new JObject { ["type"] = "string", ["description"] = "PLC to work on, by name. Needed when the project has more than one." };
            props["hmi"] = new JObject { ["type"] = "string", ["description"] = "HMI device to work on, by name. Needed when the project has more than one." };
            return props;
        }

        private static JObject DeleteBlocksProp(JObject props)
        {
            props["delete_blocks"] = new JObject
            {
                ["type"] = new JArray("string", "array"),
                ["items"] = new JObject { ["type"] = "string" },
                ["description"] = "Block names to delete after generation (orphans of a restructure): \"A,B\" or [\"A\",\"B\"]."
            };
            return props;
        }

        // ---------- live tools that drive the real Openness verbs ----------

        private static JArray LiveToolDefinitions()
        {
            // Tools are advertised in the order they are added here.
            var ts = new JArray();
            // tia_status takes no arguments, so its schema has an empty properties object and no
            // required list.
            ts.Add(Tool("tia_status", "Live environment check: installed TIA Portal Openness versions, whether a TIA Portal process is running (with PIDs), the cache being served and whether it is stale, and the scanner version. Costs nothing and opens nothing — call it before any tool that touches the real project.", new JObject()));
            ts.Add(Tool("refresh_scan", "Re-scan the exports folder into the cache this server is serving, then reload the index in place, so the cache tools answer from fresh data. Run this after export_project or any external re-export. In-process, seconds, no TIA Portal.",
                Props(("exports_folder", "string", "Exports folder to scan. Default: the 'source' recorded in the cache's project.json."))));
            ts.Add(Tool("backup_project", "Zip the whole project folder to a restore point beside it — the same backup every write tool takes automatically, on demand. In-process; does not open or modify the project; no TIA Portal needed. Typical duration: seconds to a minute.",
                Props(("project", "string", "Path to the .apXX project file.")), "project"));

            // Only project and output_folder are required; compile, incremental, attach and
            // timeout_min are optional.
            ts.Add(Tool("export_project", "Export all PLC blocks, tag tables, types, watch tables and external sources from the REAL project to SIMATIC ML XML in output_folder. Read-only by default: the project is not compiled, so blocks TIA considers inconsistent are skipped and listed. Set compile=true to compile first (MODIFIES the project). ~40-90+ s; the client's tool timeout may need raising (Claude Code: MCP_TOOL_TIMEOUT). TIA Portal must be CLOSED, unless attach=true: then the export reads through the TIA Portal UI that has the project open (read-only; not with compile). incremental=true exports only blocks, tag tables and types changed since the folder's .torvenex-export.json and removes the files of deleted ones (full export, with the reason, when there is no usable manifest). Call refresh_scan afterwards so the cache tools see the new export.",
                Props(("project", "string", "Path to the .apXX project file."), ("output_folder", "string", "Destination folder; created if missing, overwritten where present."),
                      ("compile", "boolean", "Opt-in: compile before exporting (MODIFIES the project)."),
                      ("incremental", "boolean", "Export only what changed since the folder's .torvenex-export.json; reports exported / unchanged / removed counts."),
                      ("attach", "boolean", "Read through the open TIA Portal UI that has this project open (read-only) instead of refusing."),
                      ("timeout_min", "number", "Abort after this many minutes (default 30).")),
                "project", "output_folder"));

            ts.Add(Tool("list_devices", "The REAL project's hardware tree: devices, plugged modules, article numbers, firmware and I/O address ranges. Read-only, but it opens the project, so TIA Portal must be CLOSED — or pass attach=true to read through the UI that has the project open. ~30-60 s.",
                Props(("project", "string", "Path to the .apXX project file."),
                      ("attach", "boolean", "Read through the open TIA Portal UI that has this project open (read-only) instead of refusing.")), "project"));

            // The plc/hmi selectors are added first, then the block-list property is layered on
            // top of the same object.
            ts.Add(Tool("compile_project", "Compile every PLC and HMI target in the REAL project (or the plc / hmi named, or only the given blocks of one PLC) and save it. A compile that reports errors returns the compiler messages and a PARTIAL marker; the project is saved either way. The messages also come as _meta.structured.messages[] {block, line, network, severity, text, kb_hits[]}. Backup: automatic zip beside the project folder (disable never via MCP). TIA Portal must be CLOSED. Typical duration: 60-180 s.",
                BlockListProp(WithTargets(Props(("project", "string", "Path to the .apXX project file.")))), "project"));

            ts.Add(Tool("clean_sources", "Delete leftover external source files from the REAL project (they break TIA's Search and Cross-references) and remove the stale XRef cache. dry_run lists only. Backup: automatic zip beside the project folder (disable never via MCP). TIA Portal must be CLOSED. Typical duration: 40-120 s.",
                Props(("project", "string", "Path to the .apXX project file."), ("only", "string", "Optional comma-separated source names; default all."),
                      ("dry_run", "boolean", "List what would be deleted without modifying anything.")), "project"));

            // The nesting order means delete_blocks is added before plc and hmi; all three end up
            // in the same properties object.
            ts.Add(Tool("build_from_source", "Generate the REAL project from a source folder: hardware.json modules, TagTables/*.xml, *.scl block sources, optional HmiTags, then compile. The source folder is the truth and everything is overwrite-in-place, so re-running is safe. Set dry_run first: it prints the full plan (SCL files and their block names, tag tables, hardware changes, deletions) in seconds and opens nothing at all. Backup: automatic zip beside the project folder (disable never via MCP). TIA Portal must be CLOSED. Typical duration: 2-10 min (dry_run: seconds).",
                WithTargets(DeleteBlocksProp(Props(
                    ("project", "string", "Path to the .apXX project file."), ("source_folder", "string", "Folder holding hardware.json, TagTables\\ and .scl files."),
                    ("no_hardware", "boolean", "Skip the hardware.json step."), ("no_hmi_tags", "boolean", "Skip the HmiTags step."),
                    ("no_compile", "boolean", "Skip the final compile."), ("dry_run", "boolean", "Print the plan and exit without opening TIA Portal. Costs seconds.")))), "project", "source_folder"));

            ts.Add(Tool("import_block", "Surgically import ONE edited SIMATIC ML block XML into the REAL project, overriding the block of the same name inside a transaction. Nothing else is touched. Backup: automatic zip beside the project folder (disable never via MCP). TIA Portal must be CLOSED. Typical duration: 60-120 s.",
                WithTargets(Props(("project", "string", "Path to the .apXX project file."), ("block_xml", "string", "Path to the edited SIMATIC ML block export."))), "project", "block_xml"));

            ts.Add(Tool("hmi_import_screens", "Import every *.xml in screens_folder as an HMI screen, overwriting by name. A screen carries tag BINDINGS but not tags — import/create the tags first or the references dangle until compile. Backup: automatic zip beside the project folder (disable never via MCP). TIA Portal must be CLOSED. Typical duration: 60-180 s.",
                WithTargets(Props(("project", "string", "Path to the .apXX project file."), ("screens_folder", "string", "Folder of exported screen XML files."))), "project", "screens_folder"));

            ts.Add(Tool("hmi_import_tags", "Import HMI tags ONE PER FILE: tag_files_dir holds one subfolder per (existing) tag table, each containing <TagName>.xml files. Each tag is overwritten by name; every other tag in the table is untouched — the only tag import path that has proven safe. Backup: automatic zip beside the project folder (disable never via MCP). TIA Portal must be CLOSED. Typical duration: 60-180 s.",
                WithTargets(Props(("project", "string", "Path to the .apXX project file."), ("tag_files_dir", "string", "Folder holding <TagTableName>\\<TagName>.xml files."))), "project", "tag_files_dir"));

            ts.Add(Tool("add_project_languages", "Add cultures to the project's active languages, e.g. 'de-DE,en-US'. Only ever adds — removing a language would discard every text in it, so there is no remove. Backup: automatic zip beside the project folder (disable never via MCP). TIA Portal must be CLOSED. Typical duration: 30-90 s.",
                Props(("project", "string", "Path to the .apXX project file."), ("languages", "string", "Comma-separated culture names, e.g. 'de-DE,en-US'.")), "project", "languages"));

            // Returns a new array on each call, built from fresh JObjects each time.
            return ts;
        }
    }
}
