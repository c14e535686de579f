/*
 * Validates arguments for the script tools, formats compile results, keeps a bounded list of past
 * script runs, hashes script code, and serves the four extension-library tools. ExtensionsCallTool
 * sends a tool name to ExtensionList, ExtensionShow, CacheQuery or KnowledgeAdd. ExtensionList and
 * ExtensionShow reload the library from the workspace root on every call, so edits to extension
 * folders show up on the next call. _scriptRuns is shared by RememberRun and FindRun, and both
 * take _scriptGate, so callers on different threads see a consistent list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JalroLin.Core.Analysis;
using JalroLin.Core.Workspace;
using JalroLin.Services;
using Scripting = JalroLin.Scripting;

namespace Torvenex.Verbs
{
    public sealed partial class McpVerb : IVerb
    {
        /// <summary>
        /// Checks a JSON value against a JSON Schema type name. The "integer" case also accepts a
        /// Float whose fraction is below 1e-9: 3.0 matches, 3.5 does not. "number" accepts both
        /// Integer and Float tokens.
        /// </summary>
        static bool TypeMatches(string type, JToken v)
        {
            switch (type)
            {
                case "string": return v.Type == JTokenType.String;
                case "integer": return v.Type == JTokenType.Integer || (v.Type == JTokenType.Float && Math.Abs((double)v - Math.Round((double)v)) < 1e-9);
                case "number": return v.Type == JTokenType.Integer || v.Type == JTokenType.Float;
                case "boolean": return v.Type == JTokenType.Boolean;
                case "object": return v.Type == JTokenType.Object;
                case "array": return v.Type == JTokenType.Array;
                case "null": return v.Type == JTokenType.Null;
                // A type name not listed here, or a null type (a null string switch falls to
                // default), accepts any value.
                default: return true;
            }
        }

        /// <summary>
        /// Gives a short type-and-value text, e.g. an integer 5 becomes "integer 5" and a string a
        /// becomes string "a" with JSON quotes. A JSON null is just "null".
        /// </summary>
        static string Describe(JToken v)
        {
            return v.Type == JTokenType.Null ? "null" : v.Type.ToString().ToLowerInvariant() + " " + v.ToString(Formatting.None);
        }

        /// <summary>
        /// Finds argument names that the tool's inputSchema does not declare. First throws if no
        /// scripting tool has this name. Returns null when every name is known; otherwise it
        /// returns a Text result naming the unknown arguments and the schema's accepted ones.
        /// </summary>
        static JObject UnknownScriptArgs(string tool, JObject a)
        {
            var schema = ScriptingToolDefinitions().OfType<JObject>().First(t => (string)t["name"] == tool)
                ["inputSchema"] ["properties"] as JObject;
            // Write-rail argument names are tolerated only when the licence class of the tool is
            // not "free". Paging argument names are tolerated for every tool.
            var rails = JalroLin.Licensing.LicensePolicy.Classify(tool) != "free";
            // The "Accepted" list below comes from the schema alone, so paging and rail names are
            // accepted but never listed.
            var unknown = a.Properties().Select(p => p.Name)
                .Where(n => schema[n] == null && Array.IndexOf(PagingArgs, n) < 0
                    && (!rails || Array.IndexOf(WriteRailArgs, n) < 0)).ToList();
            return unknown.Count == 0 ? null : Text(tool + ": unknown argument(s) " + string.Join(", ", unknown)
                + ". Accepted: " + string.Join(", ", schema.Properties().Select(p => p.Name)) + ".", true);
        }

        /// <summary>
        /// Reads a required argument as a path. The value is trimmed before the leading '-' check,
        /// so " -x" is also rejected with an ArgumentException.
        /// </summary>
        static string PathArg(JObject a, string name)
        {
            var value = Need(a, name).Trim();
            if (value.StartsWith("-", StringComparison.Ordinal))
                throw new ArgumentException("'" + name + "' must be a path, not something starting with '-'.");
            return value;
        }

        /// <summary>
        /// Returns the "args" object for a tool. A missing or JSON-null args gives a fresh empty
        /// object with error null. A JObject is returned as the same instance. Any other token type
        /// returns null and sets error, so callers must check error when the result is null.
        /// </summary>
        static JObject ArgsObject(JObject a, string tool, out JObject error)
        {
            error = null;
            var args = a["args"];
            if (args == null || args.Type == JTokenType.Null) return new JObject();
            if (args is JObject obj) return obj;
            error = Text(tool + ": args must be a JSON object.", true);
            return null;
        }

        /// <summary>"<project>.ap17" -> "V17"; null unless the path has a TIA project extension.</summary>
        internal static string TiaVersionOfProject(string path)
        {
            // A null path is treated as empty and yields null. The pattern takes ".ap17" or
            // ".AP18_1", rejects ".ap1" and ".apx", and the extension is lower-cased before
            // lookup.
            var ext = Path.GetExtension(path ?? "");
            if (!Regex.Match(ext, @"^\.ap(\d{2})(_\d)?$", RegexOptions.IgnoreCase).Success) return null;
            return JalroLin.Services.TiaPortalProjectType.ExtensionToTiaVersion(ext.ToLowerInvariant());
        }

        /// <summary>min_tia stored on scripts is the normalized form "V17"; any other spelling gives null.</summary>
        static string MinTiaOf(string version)
        {
            // Only "V15" through "V29" pass unchanged. "v17", "V17.1", "V14" and "V30" all give
            // null.
            return version == null || !Regex.IsMatch(version, @"^V(1[5-9]|2[0-9])$") ? null : version;
        }

        /// <summary>
        /// Builds the Text result, flagged true, that script tools return when this server is the
        /// legacy one without the script compiler.
        /// </summary>
        static JObject NeedsAgent(string tool)
        {
            return Text(tool + " requires torvenex-agent: scripts are compiled by its Roslyn compiler, which the legacy "
                + "'torvenex mcp' server does not carry. Register 'torvenex-agent mcp' as the MCP server instead.", true);
        }

        /// <summary>
        /// Writes compile findings in a fixed order: errors, guard-rail denials, PLC-reaching uses,
        /// then warnings. Errors and denials are listed in full. Online uses and warnings are cut
        /// to DetailedListLimit.
        /// </summary>
        static void AppendCompileFindings(StringBuilder sb, Scripting.ScriptCompileResult r)
        {
            // Severity is compared as the exact lower-case strings "error" and "warning". Other
            // severities appear in no section.
            var errors = r.Diagnostics.Where(d => d.Severity == "error").ToList();
            if (errors.Count > 0)
            {
                sb.AppendLine("Errors (" + errors.Count + "):");
                foreach (var d in errors) sb.AppendLine("  " + Where(d) + " " + d.Id + ": " + d.Message);
            }
            if (r.Denied.Count > 0)
            {
                sb.AppendLine("Guard rail (" + r.Denied.Count + ") — not allowed in scripts:");
                foreach (var f in r.Denied) sb.AppendLine("  " + f);
            }
            AppendOnlineUses(sb, r);
            AppendWarnings(sb, r);
        }

        static void AppendOnlineUses(StringBuilder sb, Scripting.ScriptCompileResult r)
        {
            if (r.OnlineUses.Count == 0) return;
            // The header count is the full count, even when the list below is cut, so the reader
            // can tell that entries were omitted.
            sb.AppendLine("Reaches a PLC (" + r.OnlineUses.Count + ") — refused only where a policy sets allow_online false:");
            foreach (var u in r.OnlineUses.Take(DetailedListLimit)) sb.AppendLine("  " + u);
        }

        static void AppendWarnings(StringBuilder sb, Scripting.ScriptCompileResult r)
        {
            var warnings = r.Diagnostics.Where(d => d.Severity == "warning").ToList();
            if (warnings.Count == 0) return;
            sb.AppendLine("Warnings (" + warnings.Count + "):");
            foreach (var d in warnings.Take(DetailedListLimit)) sb.AppendLine("  " + Where(d) + " " + d.Id + ": " + d.Message);
        }

        static string Where(Scripting.ScriptDiagnostic d)
        {
            return d.Line > 0 ? "script.cs(" + d.Line + "," + d.Column + "):" : "(setup):";
        }

        /// <summary>
        /// Structured form of a compile result. Unlike the text form, the denied and online arrays
        /// here are not cut to DetailedListLimit.
        /// </summary>
        static JObject CompileMeta(Scripting.ScriptCompileResult r, string codeSha)
        {
            return new JObject
            {
                ["ok"] = r.Ok,
                ["tia_version"] = r.TiaVersion,
                ["code_sha256"] = codeSha,
                ["assembly_sha256"] = r.AssemblySha256,
                ["diagnostics"] = JArray.FromObject(r.Diagnostics),
                ["denied"] = new JArray(r.Denied.Cast<object>().ToArray()),
                ["online"] = new JArray(r.OnlineUses.Cast<object>().ToArray()),
            };
        }

        /// <summary>
        /// Keeps the run history bounded. After each add, if the count exceeds MaxRememberedRuns,
        /// the oldest entry at index 0 is dropped. With a limit of 3, the fourth add removes the
        /// first run.
        /// </summary>
        void RememberRun(ScriptRunRecord r)
        {
            lock (_scriptGate)
            {
                _scriptRuns.Add(r);
                if (_scriptRuns.Count > MaxRememberedRuns) _scriptRuns.RemoveAt(0);
            }
        }

        /// <summary>
        /// LastOrDefault makes the newest matching run win. The result is default when none
        /// matches. The lock keeps the scan from overlapping RememberRun.
        /// </summary>
        ScriptRunRecord FindRun(Func<ScriptRunRecord, bool> match)
        {
            lock (_scriptGate) return _scriptRuns.LastOrDefault(match);
        }

        /// <summary>
        /// Hashes the UTF-8 bytes after turning CRLF into LF, so the same script saved with Windows
        /// or Unix line endings gets the same hash. A lone '\r' is kept. Null hashes like the empty
        /// string. The output is 64 lower-case hex characters.
        /// </summary>
        internal static string CodeSha256(string code)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes((code ?? "").Replace("\r\n", "\n"))))
                    .Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Rebuilds JSON with object properties sorted by ordinal name at every depth, keeping
        /// array order and cloning leaves. {"b":1,"a":{"d":2,"c":3}} becomes
        /// {"a":{"c":3,"d":2},"b":1}, so equal content serializes identically whatever the key
        /// order. A null token becomes a JSON null value.
        /// </summary>
        static JToken Canonical(JToken t)
        {
            if (t is JObject o) return new JObject(o.Properties().OrderBy(p => p.Name, StringComparer.Ordinal)
                .Select(p => new JProperty(p.Name, Canonical(p.Value))));
            if (t is JArray arr) return new JArray(arr.Select(Canonical));
            return t?.DeepClone() ?? JValue.CreateNull();
        }

        internal static Func<TorvenexIndex, string, JObject, JObject> CacheQueryRunner { get; set; }

        // ---------------------------------------------------------------------
        // Extension library tools.
        // ---------------------------------------------------------------------

        static JArray ExtensionToolDefinitions()
        {
            // Schema for cache_query's args. It only states "object", because the parameter check
            // for extension=<id> is described as happening against that extension's own schema.
            var argsObj = new JObject
            {
                ["type"] = "object",
                ["description"] = "Arguments: the query's `args` object (for extension=<id>, checked against its parameter schema)."
            };
            var arr = new JArray();
            arr.Add(Tool("extension_list",
                "Search the extension library: built-in pack (~40 live Openness scripts + offline cache queries: watch/force tables, text lists, "
                + "technology objects, libraries, network, HMI, UMAC, tags, UDTs, blocks...), then "
                + "%APPDATA%\\JalroLin\\extensions and <workspace>/extensions overrides. Each hit shows id, title, kind (script = live in TIA Portal via extension_run; cache = "
                + "offline via cache_query), mode (read/write), status and origin. Search here BEFORE writing a new script.",
                Props(("query", "string", "Words to match in id, title, description, category and tags (all extensions when empty)."),
                      ("category", "string", "Only this category, e.g. watch_tables, tags, libraries, network, hmi, blocks, analysis."),
                      ("kind", "string", "Only script (live) or cache (offline)."))));
            arr.Add(Tool("extension_show",
                "One extension in full: manifest (description, parameters as JSON Schema, mode, min_tia, status, provenance), where it comes from (builtin / user / "
                + "workspace override) and its code (script.cs or query.js). Read it before running it, and as a worked example when writing a new script.",
                Props(("id", "string", "Extension id from extension_list, e.g. watch_table_read."))
                , "id"));
            // No required list is passed, because code and extension are alternatives; the
            // description, not the schema, says one of them is needed.
            arr.Add(Tool("cache_query",
                "Run JavaScript over the scanned cache — offline, read-only, no TIA Portal — for any question the fixed cache tools do not answer. "
                + "Pass code, or extension=<id> to run a cache extension with args.\n"
                + "API (all return plain JSON): tia.project(); tia.blocks({type,lang,plc,name}) manifest rows; tia.block(name) full record (interface, networks with scl/reads/writes, "
                + "calls); tia.record(id); tia.edges({type,plc,name}) compact per-block {name,type,plc,lang,fidelity,networks,scl_chars,members,writes,reads,calls,uses_types} — use it for "
                + "whole-project questions; tia.tags({plc,table,name}) PLC tags {name,type,address,comment,table,plc}; tia.constants(); tia.whoWrites(symbol, exact); tia.whoReads(symbol, exact); "
                + "tia.callers(block); tia.calls(block); tia.unreachable(); tia.search(text, limit); tia.screens(device); tia.screen(name); tia.hmiTags(filter); "
                + "tia.hmi(type, device) (e.g. type 'TextList'); args; log(...).\n"
                + "Result: the value of the last expression, or of run(args) when the code defines function run. "
                + "Example: tia.edges({type:'FB'}).filter(b => b.writes.length > 20).map(b => ({name: b.name, writes: b.writes.length}))\n"
                + "Limits: 5 s script time, 64 MB, 1 M-character result (return summaries, not whole records).",
                new JObject
                {
                    ["code"] = new JObject { ["type"] = "string", ["description"] = "JavaScript (ES2023, strict mode). Either code or extension." },
                    ["extension"] = new JObject { ["type"] = "string", ["description"] = "Id of a cache extension (extension_list kind=cache) to run instead of code." },
                    ["args"] = argsObj,
                }));
            // title, symptom, cause and fix are passed as required names; evidence, tags and
            // overwrite are optional.
            arr.Add(Tool("knowledge_add",
                "Record what this session learned so the next one does not hit it again: writes a knowledge-base entry "
                + "(<workspace>/knowledge/learned/<slug>.md, or %APPDATA%\\JalroLin\\knowledge\\learned without a workspace) in the built-in format. "
                + "explain_error and tool errors then match the same error text, and the entry is served as a jalrolin://knowledge/ resource marked 'learned'. "
                + "Use it for every pitfall you diagnosed and fixed (Openness errors, import quirks, API gaps) — with the VERBATIM error, the proven cause and the fix that worked.",
                new JObject
                {
                    ["title"] = new JObject { ["type"] = "string", ["description"] = "Short title stating the lesson, e.g. 'Watch table entry names need quotes for DB members'." },
                    ["symptom"] = new JObject { ["type"] = "string", ["description"] = "The verbatim error text or observable symptom (copy it exactly: it is what future errors are matched against)." },
                    ["cause"] = new JObject { ["type"] = "string", ["description"] = "Why it happens, as far as it was proven." },
                    ["fix"] = new JObject { ["type"] = "string", ["description"] = "What fixed it (steps, code, argument)." },
                    ["evidence"] = new JObject { ["type"] = "string", ["description"] = "How it was confirmed: tool calls, journal ids, TIA version." },
                    ["tags"] = new JObject { ["type"] = "array", ["items"] = new JObject { ["type"] = "string" }, ["description"] = "Keywords, e.g. [\"openness\", \"watch_tables\"]." },
                    ["overwrite"] = new JObject { ["type"] = "boolean", ["description"] = "Replace an existing learned entry with the same title. Default false." },
                }, "title", "symptom", "cause", "fix"));
            return arr;
        }

        /// <summary>
        /// Returns null for any name outside this group of four tools. The id and progress token
        /// are accepted but not passed to these handlers.
        /// </summary>
        JObject ExtensionsCallTool(string name, JObject a, JToken id, JToken progressToken)
        {
            switch (name)
            {
                case "extension_list": return ExtensionList(a);
                case "extension_show": return ExtensionShow(a);
                case "cache_query": return CacheQuery(a);
                case "knowledge_add": return KnowledgeAdd(a);
                default: return null;
            }
        }

        Scripting.ExtensionLibrary.LoadResult LoadExtensions()
        {
            // A null Workspace gives a null root, so the library is loaded without a workspace
            // folder.
            return Scripting.ExtensionLibrary.Load(Workspace?.Root);
        }

        /// <summary>
        /// Lists extensions matching query, category and kind. The category match ignores case;
        /// kind must match exactly and must be one of ExtensionManifest.Kinds, otherwise an error
        /// Text is returned before any search.
        /// </summary>
        JObject ExtensionList(JObject a)
        {
            var lib = LoadExtensions();
            var category = (string)a["category"];
            var kind = (string)a["kind"];
            if (kind != null && !Scripting.ExtensionManifest.Kinds.Contains(kind))
                return Text("kind must be one of: " + string.Join(", ", Scripting.ExtensionManifest.Kinds) + ".", true);
            var hits = lib.Find((string)a["query"]).Where(e =>
                (category == null || string.Equals(e.Category, category, StringComparison.OrdinalIgnoreCase))
                && (kind == null || e.Kind == kind)).ToList();
            var sb = new StringBuilder();
            sb.AppendLine(hits.Count == 0
                ? "No extension matches. Write a script instead (live: script_check / script_run; offline: cache_query code=...), then promote it."
                : hits.Count + " extension(s) of " + lib.Extensions.Count + ":");
            // Above DetailedListLimit hits, prints a compact list grouped by category. A null
            // category groups under "". Groups and ids are sorted ordinally, and the method
            // returns early with only the overrides and problems appended.
            if (hits.Count > DetailedListLimit)
            {
                foreach (var group in hits.GroupBy(e => e.Category ?? "").OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.AppendLine(group.Key + ":");
                    foreach (var e in group.OrderBy(x => x.Id, StringComparer.Ordinal))
                    {
                        sb.AppendLine("  " + e.Id + "  [" + e.Kind + "/" + e.Mode + "] " + e.Title
                            + (e.Origin != "builtin" ? "  (" + e.Origin + ")" : ""));
                    }
                }
                sb.AppendLine("\nNarrow it (query=, category= or kind=) to see descriptions and the exact call; extension_show id=<id> for one.");
                foreach (var o in lib.Overrides) sb.AppendLine("override: " + o);
                foreach (var p in lib.Problems) sb.AppendLine("PROBLEM: " + p);
                return Text(sb.ToString());
            }
            // Detailed mode keeps the order that Find returns. Each hit gets a status line, a
            // title line and a ready-made call line.
            foreach (var e in hits)
            {
                // Parameters may be null or lack "properties"/"required"; both default to empty,
                // so the parameter list is just empty.
                var props = e.Parameters?["properties"] as JObject ?? new JObject();
                var required = new HashSet<string>(((e.Parameters?["required"] as JArray) ?? new JArray()).Select(x => (string)x));
                // Required parameters get a '*', e.g. properties name and limit with required
                // [name] give "name*, limit".
                var pnames = string.Join(", ", props.Properties().Select(p => p.Name + (required.Contains(p.Name) ? "*" : "")));
                sb.AppendLine("- " + e.Id + "  [" + e.Kind + "/" + e.Mode + "] " + e.Status + "  " + e.Category
                    + (e.Origin != "builtin" ? "  (" + e.Origin + ": " + e.Folder + ")" : ""));
                sb.AppendLine("    " + e.Title + " — " + e.Description);
                // Cache extensions point to cache_query with args. All other kinds point to
                // extension_run with a project and params, plus a write note and a minimum TIA
                // version when these apply.
                sb.AppendLine(e.IsCache
                    ? "    run: cache_query extension=" + e.Id + (pnames.Length > 0 ? " args={" + pnames + "}" : "")
                    : "    run: extension_run id=" + e.Id + " project=<.apXX>" + (pnames.Length > 0 ? " params={" + pnames + "}" : "")
                        + (e.IsWrite ? "  (write: backup, transaction, confirmation, verify)" : "")
                        + (e.MinTia != null ? "  min " + e.MinTia : ""));
            }
            foreach (var o in lib.Overrides) sb.AppendLine("override: " + o);
            foreach (var p in lib.Problems) sb.AppendLine("PROBLEM: " + p);
            // The footer explaining '*' is printed only when there are hits, since the no-match
            // message already says what to do.
            if (hits.Count > 0) sb.AppendLine("\n(* = required.) extension_show id=<id> for the parameter schema and code. Built-ins are 'unverified' until the live selftest ran them on your TIA version.");
            return Text(sb.ToString());
        }

        /// <summary>
        /// Shows one extension by exact id. On a miss, it suggests ids that lib.Find returns for
        /// that id (called with 8), or points to extension_list when there are none.
        /// </summary>
        JObject ExtensionShow(JObject a)
        {
            var id = Need(a, "id");
            var lib = LoadExtensions();
            if (!lib.Extensions.TryGetValue(id, out var ext))
            {
                var close = lib.Find(id, 8).Select(x => x.Id).ToList();
                return Text("No extension '" + id + "'." + (close.Count > 0 ? " Did you mean: " + string.Join(", ", close) : " See extension_list."), true);
            }
            var sb = new StringBuilder();
            sb.AppendLine(ext.Id + " — " + ext.Title + "  [" + ext.Kind + "/" + ext.Mode + ", " + ext.Status + ", origin " + ext.Origin
                + (ext.Folder != null ? ": " + ext.Folder : "") + "]");
            // Read extensions are described as never committing or saving; write ones list the
            // backup, transaction, confirmation and verify steps.
            sb.AppendLine(ext.IsCache
                ? "Run: cache_query extension=" + ext.Id + " args={...}  (offline, read-only)"
                : "Run: extension_run id=" + ext.Id + " project=<.apXX> params={...}"
                    + (ext.IsWrite ? "  — WRITE: backed up, transaction, explicit confirmation, verify gate" : "  — read: never commits, never saves"));
            sb.AppendLine();
            sb.AppendLine("--- extension.json ---");
            sb.AppendLine(ext.ToJson());
            sb.AppendLine("--- " + ext.CodeFile + " ---");
            // A manifest with no code still prints, with "(missing)" in place of the code.
            sb.AppendLine(ext.Code ?? "(missing)");
            return Text(sb.ToString());
        }
    }
}
