/*
 * Implements the find_tool search over the tool catalogue, the licence lookup fallback, and small
 * JSON builders for JSON-RPC envelopes, MCP tool results and tool input schemas. DiscoveryCallTool
 * reads query, toolset and limit, filters DiscoveryCatalog by toolset through ToolsetsOf, and
 * ranks each entry with DiscoveryScore, which stems words with Stem. It renders the hits with
 * UsageLine and FirstSentence into a single text result. It reads ToolsetsOf, IsListed and
 * ActiveToolset to decide what it accepts and what it annotates. Tool, Props, WithTargets and
 * DeleteBlocksProp compose the schemas that LiveToolDefinitions returns, and UsageLine later reads
 * those schemas back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Analysis;

namespace Torvenex.Verbs
{
    /// <summary>
    /// `torvenex mcp-serve` — the cache as an MCP (Model Context Protocol) server over stdio, so a host can call cache tools directly.
    /// Transport is JSON-RPC 2.0 over STDOUT: stdout is JSON-RPC only, diagnostics go to stderr. Framing: newline-delimited JSON.
    /// </summary>
    public sealed partial class McpVerb : IVerb
    {
        // --- License --------------------------------------------------------------------------------------------------------------------------

        private static JalroLin.Licensing.LicenseStatus DefaultLicense()
        {
            // When an override delegate is set, its status is returned as is and LicenseManager is
            // never constructed; this call sits outside the try, so the catch below covers only
            // Evaluate.
            if (DefaultLicenseOverride != null) return DefaultLicenseOverride();
            try { return new JalroLin.Licensing.LicenseManager().Evaluate(); }
            catch (Exception ex) { return new JalroLin.Licensing.LicenseStatus
            {
                // No licence error ever escapes as an exception; it comes back as an Invalid status instead.
                Mode = JalroLin.Licensing.LicenseMode.Invalid,
                Message = "License check failed: " + ex.Message,
            }; }
        }

        /// <summary>find_tool — answered locally over the FULL catalogue, because a tool the model cannot see has to be findable from somewhere.</summary>
        private JObject DiscoveryCallTool(string name, JObject a)
        {
            // Null is returned for every name except find_tool; for find_tool the result is always
            // a Text payload, with isError set on refusals.
            if (name != "find_tool") return null;

            // A missing query or toolset becomes an empty string, so the checks below only need to
            // test Length.
            var query = ((string)a["query"] ?? "").Trim();
            var toolset = ((string)a["toolset"] ?? "").Trim().ToLowerInvariant();
            // The limit defaults to 8 when absent and is clamped to 1..60, so limit=0 gives 1 and
            // limit=500 gives 60.
            var limit = Math.Max(1, Math.Min(60, (int?)a["limit"] ?? 8));
            if (query.Length == 0 && toolset.Length == 0)
                return Text("find_tool needs query (what you want to do, or a tool name) or toolset.", isError: true);
            // ToolsetsOf is null when this server is not running as torvenex-agent. A toolset filter
            // would then throw on the first invocation below, so it is refused here.
            if (toolset.Length > 0 && ToolsetsOf == null)
                return Text("Toolsets are a torvenex-agent feature; this server lists every tool. Search with query instead.", isError: true);

            // find_tool is removed from its own results, and all.Count is the "among N tools"
            // figure reported below.
            var all = DiscoveryCatalog().OfType<JObject>().Where(t => (string)t["name"] != "find_tool").ToList();
            // A toolset counts as known only if at least one tool carries it; a null array from
            // ToolsetsOf is treated as no toolsets.
            if (toolset.Length > 0 && !all.Any(t => Array.IndexOf(ToolsetsOf((string)t["name"]) ?? new string[0], toolset) >= 0))
                return Text("Unknown toolset '" + toolset + "'. Toolsets: explore, generate, commission, admin.", isError: true);

            // Stop words are tested on the word as typed, before lowercasing, so the match follows
            // StopWords' own comparer. Distinct runs after lowercasing, so "Tag tag" gives one
            // word.
            var words = query.Split(new[] { ' ', '\t', ',', ';', '/', '-', '_', '.', '?', '!', '\'', '"' },
                StringSplitOptions.RemoveEmptyEntries).Where(w => !StopWords.Contains(w)).Select(w => w.ToLowerInvariant()).Distinct().ToList();

            var scored = new List<(JObject Tool, int Score)>();
            foreach (var t in all)
            {
                var tname = (string)t["name"];
                if (toolset.Length > 0 && Array.IndexOf(ToolsetsOf(tname) ?? new string[0], toolset) < 0) continue;
                // A toolset-only call has no query, so every tool in the toolset gets score 1 and
                // the list falls back to alphabetical order.
                var score = query.Length == 0 ? 1 : DiscoveryScore(tname, (string)t["description"] ?? "", query, words);
                // A score of 0 means neither the query nor any word matched, so the tool is
                // dropped from both hits and the match count.
                if (score > 0) scored.Add((t, score));
            }
            // Ordinal name order breaks score ties, so equal scores always come out in the same
            // order; Take applies the limit only after full ranking.
            var hits = scored.OrderByDescending(h => h.Score).ThenBy(h => (string)h.Tool["name"], StringComparer.Ordinal).Take(limit).ToList();

            var sb = new StringBuilder();
            var what = query.Length > 0 ? "'" + query + "'" : "toolset " + toolset;
            sb.Append("find_tool ").Append(what).Append(query.Length > 0 && toolset.Length > 0 ? " in toolset " + toolset : "").Append(": ");
            // scored.Count is the match total before the limit, so 12 matches with limit 8 read "8
            // of 12 match(es) among N tools."
            sb.AppendLine(scored.Count == 0 ? "no match among " + all.Count + " tools." : hits.Count + " of " + scored.Count + " match(es) among " + all.Count + " tools.");
            // A non-null IsListed means this session lists only part of the catalogue, so the host
            // is told that unlisted tools can still be called.
            if (IsListed != null)
                sb.AppendLine("This session lists toolset '" + (ActiveToolset ?? "all") + "'. Every tool below can be called directly, listed or not.");

            var registry = JalroLin.Core.Capabilities.CapabilityRegistry.Current;
            foreach (var hit in hits)
            {
                var t = hit.Tool;
                var tname = (string)t["name"];
                sb.Append("- ").Append(UsageLine(t)).Append(" — ").Append(FirstSentence((string)t["description"]));
                // The registry may be null, and a "proven" status is left unmarked; any other
                // status string is shown in square brackets.
                var st = registry?.StatusForTool(tname);
                if (st != null && st != "proven") sb.Append(" [").Append(st).Append(']');
                var tags = ToolsetsOf?.Invoke(tname);
                // An empty toolset array is rendered as "all only", while a null array from
                // ToolsetsOf adds no braces at all.
                if (tags != null) sb.Append(" {").Append(tags.Length == 0 ? "all only" : string.Join(", ", tags)).Append('}');
                if (IsListed != null && !IsListed(tname)) sb.Append(" (not listed in this session)");
                sb.AppendLine();
            }
            // The hint is added only when nothing scored; it is never added when the limit merely
            // cut the list.
            if (scored.Count == 0) sb.AppendLine("Try other words (e.g. 'compile', 'export', 'HMI screen', 'backup') or list a toolset: find_tool toolset=commission.");
            // The TrimEnd drops the newline left by the last AppendLine.
            return Text(sb.ToString().TrimEnd('\n', '\r'));
        }

        /// <summary>Score one catalogue entry against the query.</summary>
        internal static int DiscoveryScore(string name, string description, string query, IReadOnlyList<string> words)
        {
            // Spaces become underscores so a typed phrase can hit a snake_case name exactly: "tia
            // status" becomes "tia_status".
            var q = query.Trim().ToLowerInvariant().Replace(' ', '_');
            var score = 0;
            // An exact name scores 1000 and a name containing the query scores 200; queries
            // shorter than 3 characters only count on an exact match, so "co" gets no substring
            // bonus.
            if (name.Equals(q, StringComparison.OrdinalIgnoreCase)) score += 1000;
            else if (q.Length >= 3 && name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) score += 200;
            // Each word adds 20 if its stem is in the name, otherwise 5 if it is in the
            // description. Example: "compile project" against compile_project gives 1000 + 20 + 20
            // = 1040, provided neither word is a stop word.
            foreach (var word in words)
            {
                var stem = Stem(word);
                if (name.IndexOf(stem, StringComparison.OrdinalIgnoreCase) >= 0) score += 20;
                else if (description.IndexOf(stem, StringComparison.OrdinalIgnoreCase) >= 0) score += 5;
            }
            // The score is 0 when nothing matched, which is the signal DiscoveryCallTool uses to
            // drop the entry.
            return score;
        }

        /// <summary>A minimal s/ed/ing stem — 'needed' / 'needs' / 'need' are one question, three spellings.</summary>
        private static string Stem(string w)
        {
            // The length guards keep short words intact: "sing" (4) keeps its "ing", while
            // "exporting" becomes "export".
            if (w.Length > 5 && w.EndsWith("ing", StringComparison.Ordinal)) return w.Substring(0, w.Length - 3);
            // "compiled" becomes "compil", which still matches "compile" as a substring in the
            // IndexOf checks; "red" is left alone.
            if (w.Length > 4 && w.EndsWith("ed", StringComparison.Ordinal)) return w.Substring(0, w.Length - 2);
            // Plural s is stripped but "ss" is kept, so "tags" becomes "tag" and "class" stays
            // "class".
            if (w.Length > 3 && w.EndsWith("s", StringComparison.Ordinal) && !w.EndsWith("ss", StringComparison.Ordinal)) return w.Substring(0, w.Length - 1);
            return w;
        }

        /// <summary>name(param, param?) for one catalogue entry: required parameters first and bare, optional ones after and suffixed '?' — the signature the model needs to act on.</summary>
        internal static string UsageLine(JObject tool)
        {
            // Properties listed in CommonProperties are left out of the signature; required names
            // that are not declared properties never appear, because the list is drawn from the
            // properties only.
            var schema = tool["inputSchema"] as JObject;
            var props = schema?["properties"] as JObject;
            var all = props?.Properties().Select(p => p.Name).Where(p => Array.IndexOf(CommonProperties, p) < 0).ToList() ?? new List<string>();
            var required = new HashSet<string>(schema?["required"] is JArray req ? req.Select(x => (string)x) : Enumerable.Empty<string>(), StringComparer.Ordinal);
            // Required names keep their declaration order and come first, then optional names
            // follow in declaration order with '?' appended.
            var ordered = all.Where(required.Contains).Concat(all.Where(p => !required.Contains(p)).Select(p => p + "?")).ToList();
            // At most seven parameters are shown, plus "…" when more exist. With nine non-common
            // properties, two of them required, the line shows both required names, five optional
            // names and then "…".
            var shown = ordered.Take(7).ToList();
            if (ordered.Count > shown.Count) shown.Add("…");
            return (string)tool["name"] + "(" + string.Join(", ", shown) + ")";
        }

        private static string FirstSentence(string d)
        {
            // Line breaks become spaces so each hit stays on one line of the find_tool output.
            d = (d ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            // The cut is made at the first ". " and keeps the period. For backup_project this ends
            // the text at "on demand.", and a description with no ". " stays whole.
            var cut = d.IndexOf(". ", StringComparison.Ordinal);
            if (cut > 0) d = d.Substring(0, cut + 1);
            // Text longer than 180 characters is cut to 177, trimmed, and ends with "…", so the
            // result is at most 178 characters long.
            return d.Length <= 180 ? d : d.Substring(0, 177).TrimEnd() + '…';
        }

        /// <summary>
        /// Builds the structured form of a tag lookup: one entry per site, plus blind-spot figures
        /// in which text_mentions is reduced to a count rather than the mentions themselves.
        /// </summary>
        private static JObject TagStructured(string symbol, string direction, bool exact, IReadOnlyList<TorvenexIndex.TagSite> sites, TorvenexIndex.BlindSpotReport spots) => new JObject
        {
            ["symbol"] = symbol,
            ["direction"] = direction,
            ["exact"] = exact,
            ["sites"] = new JArray(sites.Select(s => new JObject
            {
                ["block_id"] = s.BlockId, ["block"] = s.BlockName, ["network"] = s.Network, ["confidence"] = s.Confidence,
            })),
            ["blind_spots"] = new JObject
            {
                ["stl"] = spots.Stl,
                ["graph"] = spots.Graph,
                ["lossy"] = spots.Lossy,
                ["protected"] = spots.Protected,
                ["other_unreadable"] = spots.OtherUnreadable,
                ["text_mentions"] = spots.TextMentions.Count,
            },
        };

        /// <summary>
        /// Builds JSON-RPC 2.0 envelopes that echo the request id unchanged; Error carries a
        /// numeric code and message instead of a result.
        /// </summary>
        private static JObject Ok(JToken id, JObject result) => new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result };
        private static JObject Error(JToken id, int code, string message) => new JObject { ["jsonrpc"] = "2.0", ["id"] = id,
            ["error"] = new JObject { ["code"] = code, ["message"] = message } };

        /// <summary>
        /// Produces an MCP tool result holding a single text content item; isError is omitted
        /// entirely unless it is true.
        /// </summary>
        private static JObject Text(string body, bool isError = false)
        {
            var r = new JObject { ["content"] = new JArray { new JObject { ["type"] = "text", ["text"] = body } } };
            if (isError) r["isError"] = true;
            return r;
        }

        private static JObject Tool(string name, string description, JObject properties, params string[] required)
        {
            // additionalProperties=false declares that arguments outside the listed properties are
            // not accepted; the required key is omitted when no names are given.
            var schema = new JObject { ["type"] = "object", ["properties"] = properties, ["additionalProperties"] = false };
            if (required != null && required.Length > 0) schema["required"] = new JArray(required.Cast<object>().ToArray());
            return new JObject { ["name"] = name, ["description"] = description, ["inputSchema"] = schema };
        }

        private static JObject Props(params (string name, string type, string desc)[] items)
        {
            var p = new JObject();
            // Each tuple becomes a {type, description} schema; a repeated name overwrites the
            // earlier entry through the JObject indexer.
            foreach (var (name, type, desc) in items) p[name] = new JObject { ["type"] = type, ["description"] = desc };
            return p;
        }

        /// <summary>
        /// Both helpers return false if either side is null and otherwise compare ignoring case;
        /// Has is a substring test.
        /// </summary>
        private static bool Eq(string a, string b) => a != null && b != null && a.Equals(b, StringComparison.OrdinalIgnoreCase);
        private static bool Has(string a, string b) => a != null && b != null && a.IndexOf(b, StringComparison.OrdinalIgnoreCase) >= 0;

        // --- Compile runner (mock seam) ---------------------------------------------------------------------------------------------------------
        // Tests can't spawn TIA Portal, so they substitute the runner for a function that records the argv and returns (exit, stdout).

        internal Func<string[], JToken, (int Code, string Out)> LiveRunner { get; set; }
        // ------------------------------------------------------------------------------------------------------------------------------------

        private static JObject WithTargets(JObject props)
        {
            // The passed object is modified and returned, which lets the calls nest inside Tool
            // arguments; an existing plc or hmi entry is replaced.
            props["plc"] = new JObject { ["type"] = "string", ["description"] = "PLC to work on, by name. Needed when the project has more than one." };
            props["hmi"] = new JObject { ["type"] = "string", ["description"] = "HMI device to work on, by name. Needed when the project has more than one." };
            return props;
        }

        private static JObject DeleteBlocksProp(JObject props)
        {
            // The type allows either a comma-separated string or a string array, matching the two
            // forms given in the description.
            props["delete_blocks"] = new JObject
            {
                ["type"] = new JArray("string", "array"),
                ["items"] = new JObject { ["type"] = "string" },
                ["description"] = "Block names to delete after generation (orphans of a restructure): \"A,B\" or [\"A\",\"B\"].",
            };
            return props;
        }

        /// <summary>
        /// Builds a new array on every call. The wrapped builders append plc, hmi and delete_blocks
        /// after the listed properties, so in UsageLine they appear last among the optional names.
        /// build_from_source declares nine properties, so its signature is cut to seven unless some
        /// of them are CommonProperties.
        /// </summary>
        private static JArray LiveToolDefinitions() => new JArray
        {
            Tool("tia_status",
                "Live environment check: installed TIA Portal Openness versions, whether a TIA Portal process is running (with PIDs), the cache being served and whether it is stale, and the scanner version. Costs nothing and opens nothing — call it before any tool that touches the real project.",
                new JObject()),
            Tool("refresh_scan",
                "Re-scan the exports folder into the cache this server is serving, then reload the index in place, so the cache tools answer from fresh data. Run this after export_project or any external re-export. In-process, seconds, no TIA Portal.",
                Props(("exports_folder", "string", "Exports folder to scan. Default: the 'source' recorded in the cache's project.json."))),
            Tool("backup_project",
                "Zip the whole project folder to a restore point beside it — the same backup every write tool takes automatically, on demand. In-process; does not open or modify the project; no TIA Portal needed. Typical duration: seconds to a minute.",
                Props(("project", "string", "Path to the .apXX project file.")), "project"),
            Tool("export_project",
                "Export all PLC blocks, tag tables, types, watch tables and external sources from the REAL project to SIMATIC ML XML in output_folder. Read-only by default: the project is not compiled, so blocks TIA considers inconsistent are skipped and listed. Set compile=true to compile first (MODIFIES the project). ~40-90+ s; the client's tool timeout may need raising (Claude Code: MCP_TOOL_TIMEOUT). TIA Portal must be CLOSED, unless attach=true: then the export reads through the TIA Portal UI that has the project open (read-only; not with compile). incremental=true exports only blocks, tag tables and types changed since the folder's .torvenex-export.json and removes the files of deleted ones (full export, with the reason, when there is no usable manifest). Call refresh_scan afterwards so the cache tools see the new export.",
                Props(("project", "string", "Path to the .apXX project file."),
                      ("output_folder", "string", "Destination folder; created if missing, overwritten where present."),
                      ("compile", "boolean", "Opt-in: compile before exporting (MODIFIES the project)."),
                      ("incremental", "boolean", "Export only what changed since the folder's .torvenex-export.json; reports exported / unchanged / removed counts."),
                      ("attach", "boolean", "Read through the open TIA Portal UI that has this project open (read-only) instead of refusing."),
                      ("timeout_min", "number", "Abort after this many minutes (default 30).")),
                "project", "output_folder"),
            Tool("list_devices",
                "The REAL project's hardware tree: devices, plugged modules, article numbers, firmware and I/O address ranges. Read-only, but it opens the project, so TIA Portal must be CLOSED — or pass attach=true to read through the UI that has the project open. ~30-60 s.",
                Props(("project", "string", "Path to the .apXX project file."),
                      ("attach", "boolean", "Read through the open TIA Portal UI that has this project open (read-only) instead of refusing.")), "project"),
            Tool("compile_project",
                "Compile every PLC and HMI target in the REAL project (or the plc / hmi named, or only the given blocks of one PLC) and save it. A compile that reports errors returns the compiler messages and a PARTIAL marker; the project is saved either way. The messages also come as _meta.structured.messages[] {block, line, network, severity, text, kb_hits[]}. Backup: automatic zip beside the project folder (disable never via MCP). TIA Portal must be CLOSED. Typical duration: 60-180 s.",
                BlockListProp(WithTargets(Props(("project", "string", "Path to the .apXX project file.")))), "project"),
            Tool("clean_sources",
                "Delete leftover external source files from the REAL project (they break TIA's Search and Cross-references) and remove the stale XRef cache. dry_run lists only. Backup: automatic zip beside the project folder (disable never via MCP). TIA Portal must be CLOSED. Typical duration: 40-120 s.",
                Props(("project", "string", "Path to the .apXX project file."),
                      ("only", "string", "Optional comma-separated source names; default all."),
                      ("dry_run", "boolean", "List what would be deleted without modifying anything.")), "project"),
            Tool("build_from_source",
                "Generate the REAL project from a source folder: hardware.json modules, TagTables/*.xml, *.scl block sources, optional HmiTags, then compile. The source folder is the truth and everything is overwrite-in-place, so re-running is safe. Set dry_run first: it prints the full plan (SCL files and their block names, tag tables, hardware changes, deletions) in seconds and opens nothing at all. Backup: automatic zip beside the project folder (disable never via MCP). TIA Portal must be CLOSED. Typical duration: 2-10 min (dry_run: seconds).",
                WithTargets(DeleteBlocksProp(Props(("project", "string", "Path to the .apXX project file."),
                      ("source_folder", "string", "Folder holding hardware.json, TagTables\\ and .scl files."),
                      ("no_hardware", "boolean", "Skip the hardware.json step."),
                      ("no_hmi_tags", "boolean", "Skip the HmiTags step."),
                      ("no_compile", "boolean", "Skip the final compile."),
                      ("dry_run", "boolean", "Print the plan and exit without opening TIA Portal. Costs seconds.")))), "project", "source_folder"),
            Tool("import_block",
                "Surgically import ONE edited SIMATIC ML block XML into the REAL project, overriding the block of the same name inside a transaction. Nothing else is touched. Backup: automatic zip beside the project folder (disable never via MCP). TIA Portal must be CLOSED. Typical duration: 60-120 s.",
                WithTargets(Props(("project", "string", "Path to the .apXX project file."),
                      ("block_xml", "string", "Path to the edited SIMATIC ML block export."))), "project", "block_xml"),
            Tool("hmi_import_screens",
                "Import every *.xml in screens_folder as an HMI screen, overwriting by name. A screen carries tag BINDINGS but not tags — import/create the tags first or the references dangle until compile. Backup: automatic zip beside the project folder (disable never via MCP). TIA Portal must be CLOSED. Typical duration: 60-180 s.",
                WithTargets(Props(("project", "string", "Path to the .apXX project file."),
                      ("screens_folder", "string", "Folder of exported screen XML files."))), "project", "screens_folder"),
            Tool("hmi_import_tags",
                "Import HMI tags ONE PER FILE: tag_files_dir holds one subfolder per (existing) tag table, each containing <TagName>.xml files. Each tag is overwritten by name; every other tag in the table is untouched — the only tag import path that has proven safe. Backup: automatic zip beside the project folder (disable never via MCP). TIA Portal must be CLOSED. Typical duration: 60-180 s.",
                WithTargets(Props(("project", "string", "Path to the .apXX project file."),
                      ("tag_files_dir", "string", "Folder holding <TagTableName>\\<TagName>.xml files."))), "project", "tag_files_dir"),
            Tool("add_project_languages",
                "Add cultures to the project's active languages, e.g. 'de-DE,en-US'. Only ever adds — removing a language would discard every text in it, so there is no remove. Backup: automatic zip beside the project folder (disable never via MCP). TIA Portal must be CLOSED. Typical duration: 30-90 s.",
                Props(("project", "string", "Path to the .apXX project file."),
                      ("languages", "string", "Comma-separated culture names, e.g. 'de-DE,en-US'.")),
                "project", "languages"),
        };
    }
}
